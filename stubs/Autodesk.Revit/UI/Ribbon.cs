// Stand-in for the Revit host API (Autodesk.Revit.UI ribbon: tabs, panels, push buttons), written from this
// project's callers; not the API itself.

namespace Autodesk.Revit.UI
{
    public partial class UIControlledApplication
    {
        private readonly Dictionary<string, List<RibbonPanel>> ribbonTabs = new(StringComparer.Ordinal);

        public void CreateRibbonTab(string tabName)
        {
            if (ribbonTabs.ContainsKey(tabName))
            {
                throw new Autodesk.Revit.Exceptions.ArgumentException($"A tab named '{tabName}' exists already.");
            }
            ribbonTabs.Add(tabName, new List<RibbonPanel>());
        }

        /// <summary>
        /// Panel names are not checked for duplicates here, where Revit throws for a name already
        /// used in the tab.
        /// </summary>
        public RibbonPanel CreateRibbonPanel(string tabName, string panelName)
        {
            if (!ribbonTabs.TryGetValue(tabName, out var panels))
            {
                throw new Autodesk.Revit.Exceptions.ArgumentException($"There is no tab named '{tabName}'.");
            }
            var panel = new RibbonPanel(panelName);
            panels.Add(panel);
            return panel;
        }

        public List<RibbonPanel> GetRibbonPanels(string tabName)
            => ribbonTabs.TryGetValue(tabName, out var panels) ? new List<RibbonPanel>(panels) : new List<RibbonPanel>();
    }

    /// <summary>A ribbon panel keeps the items added to it, in order.</summary>
    public class RibbonPanel
    {
        private readonly List<RibbonItem> items = new();

        internal RibbonPanel(string name) { Name = name; }

        public string Name { get; }

        public RibbonItem AddItem(RibbonItemData itemData)
        {
            ArgumentNullException.ThrowIfNull(itemData);
            if (items.Exists(item => item.Name == itemData.Name))
            {
                throw new Autodesk.Revit.Exceptions.ArgumentException($"An item named '{itemData.Name}' exists already in the panel.");
            }
            var item = itemData.CreateItem();
            items.Add(item);
            return item;
        }

        public IList<RibbonItem> GetItems() => new List<RibbonItem>(items);
    }

    public abstract class RibbonItemData
    {
        protected RibbonItemData(string name) { Name = name; }

        public string Name { get; }

        public string ToolTip { get; set; }

        internal abstract RibbonItem CreateItem();
    }

    /// <summary>A push button runs the IExternalCommand named by class in the named assembly.</summary>
    public class PushButtonData : RibbonItemData
    {
        public PushButtonData(string name, string text, string assemblyName, string className)
            : base(name)
        {
            Text = text;
            AssemblyName = assemblyName;
            ClassName = className;
        }

        public string Text { get; set; }

        public string AssemblyName { get; set; }

        public string ClassName { get; set; }

        internal override RibbonItem CreateItem() => new PushButton(this);
    }

    public abstract class RibbonItem
    {
        protected RibbonItem(string name) { Name = name; }

        public string Name { get; }

        public string ItemText { get; set; }

        public string ToolTip { get; set; }
    }

    public class PushButton : RibbonItem
    {
        internal PushButton(PushButtonData data)
            : base(data.Name)
        {
            ItemText = data.Text;
            ToolTip = data.ToolTip;
            AssemblyName = data.AssemblyName;
            ClassName = data.ClassName;
        }

        public string AssemblyName { get; }

        public string ClassName { get; }

        public System.Windows.Media.ImageSource LargeImage { get; set; }

        public System.Windows.Media.ImageSource Image { get; set; }
    }
}
