// Stand-in of Revit's API for building and testing X-PORT without Revit: commands, ribbon, dialogs and exceptions.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode { Manual, ReadOnly }

    [AttributeUsage(AttributeTargets.Class)]
    public class TransactionAttribute : Attribute
    {
        public TransactionAttribute(TransactionMode mode) { }
    }
}

namespace Autodesk.Revit.Exceptions
{
    public class ApplicationException(string message) : System.ApplicationException(message) { }
    public class ArgumentException(string message) : ApplicationException(message) { }
    public class InvalidOperationException(string message) : ApplicationException(message) { }
}

namespace Autodesk.Revit.UI.Selection
{
    /// <summary>Selecting is Revit's display; the stand-in shows nothing.</summary>
    public class Selection
    {
        public void SetElementIds(ICollection<ElementId> elementIds) { }
    }
}

namespace Autodesk.Revit.UI
{
    public enum Result { Failed = -1, Succeeded, Cancelled }
    public enum TaskDialogCommonButtons { None, Close }
    public enum TaskDialogResult { None, Close }
    public class ElementSet { }
    public class CategorySet { }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public interface IExternalCommandAvailability
    {
        bool IsCommandAvailable(UIApplication applicationData, CategorySet selectedCategories);
    }

    public interface IExternalEventHandler
    {
        void Execute(UIApplication app);
        string GetName();
    }

    /// <summary>Revit runs a raised event's handler when it is idle; the stand-in has no idle loop.</summary>
    public class ExternalEvent
    {
        public static ExternalEvent Create(IExternalEventHandler handler) => new();
        public void Raise() { }
    }

    public class ExternalCommandData { public UIApplication Application { get; set; } = new(); }
    public class UIApplication { public UIDocument? ActiveUIDocument { get; set; } }

    public class UIDocument(Document document)
    {
        public Document Document => document;
        public View ActiveView { get; set; } = null!;
        public Selection.Selection Selection { get; } = new();
        /// <summary>
        /// Both this method and ShowElements do nothing here, unlike Revit, which redraws the view
        /// or shows the given elements.
        /// </summary>
        public void RefreshActiveView() { }
        public void ShowElements(ICollection<ElementId> elementIds) { }
    }

    /// <summary>Writes its title and text to the console.</summary>
    public class TaskDialog(string title)
    {
        public string MainInstruction { get; set; } = "";
        public string MainContent { get; set; } = "";
        public TaskDialogCommonButtons CommonButtons { get; set; }
        public static TaskDialogResult Show(string title, string mainInstruction) => new TaskDialog(title) { MainInstruction = mainInstruction }.Show();

        public TaskDialogResult Show()
        {
            Console.WriteLine(string.Join("\n", new[] { title, MainInstruction, MainContent }.Where(text => text.Length > 0)));
            // This stub always returns Close without waiting for input, unlike Revit, whose modal
            // dialog returns the button the user pressed.
            return TaskDialogResult.Close;
        }
    }

    public class RibbonItemData(string name) { public string Name => name; }

    public class PushButtonData : RibbonItemData
    {
        public PushButtonData(string name, string text, string assemblyName, string className) : base(name) { }
        public System.Windows.Media.ImageSource? Image { get; set; }
        public System.Windows.Media.ImageSource? LargeImage { get; set; }
        public string? AvailabilityClassName { get; set; }
        public string ToolTip { get; set; } = "";
    }

    public class RibbonItem(RibbonItemData data) { public string Name => data.Name; }

    public class RibbonPanel(string name)
    {
        private readonly List<RibbonItem> items = [];
        public string Name => name;
        public IList<RibbonItem> GetItems() => items;

        public RibbonItem AddItem(RibbonItemData itemData)
        {
            // Duplicate item names are accepted here, whereas Revit throws an ArgumentException
            // for a name already in the panel.
            items.Add(new(itemData));
            return items[^1];
        }
    }

    public class UIControlledApplication
    {
        private readonly Dictionary<string, List<RibbonPanel>> tabs = [];
        public List<RibbonPanel> GetRibbonPanels(string tabName) => tabs.GetValueOrDefault(tabName) ?? [];

        public void CreateRibbonTab(string tabName)
        {
            if (!tabs.TryAdd(tabName, [])) throw new Exceptions.ArgumentException("Fanen findes allerede: " + tabName);
        }

        public RibbonPanel CreateRibbonPanel(string tabName, string panelName)
        {
            var panel = new RibbonPanel(panelName);
            // An unknown tab gives a KeyNotFoundException from the dictionary here, and a repeated
            // panel name is accepted. Revit throws its own ArgumentException in both cases.
            tabs[tabName].Add(panel);
            return panel;
        }
    }
}
