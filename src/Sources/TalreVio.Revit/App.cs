/*
 * Adds two command buttons to a Revit ribbon panel at startup, but only on a supported host
 * version. It enables those buttons only while a project document is open. OnStartup checks the
 * version of the Revit API assembly, makes sure the tab and panel exist, then calls Add once per
 * command. Add builds each button and links it to ExportAvailability, which Revit asks whether the
 * button is enabled.
 */
using System.Reflection;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace TalreVio.Revit;

public sealed class App : IExternalApplication
{
    public Result OnStartup(UIControlledApplication application)
    {
        var version = System.Diagnostics.FileVersionInfo.GetVersionInfo(typeof(Document).Assembly.Location);
        // The file version of the assembly holding Document must have major part 26 and minor part
        // at least 4. For example, 26.3 shows the dialog and cancels, so no ribbon items are
        // added.
        if (version.FileMajorPart != 26 || version.FileMinorPart < 4)
        {
            TaskDialog.Show("X-PORT", "Denne udgave kræver Revit 2026 med opdatering 2026.4 eller nyere i 2026-serien.");
            return Result.Cancelled;
        }

        // CreateRibbonTab throws ArgumentException when the tab already exists, so that case is
        // ignored and the existing tab is used.
        try { application.CreateRibbonTab("X-PORT"); }
        catch (Autodesk.Revit.Exceptions.ArgumentException) {}

        // An existing panel with this name is reused, so no second panel is created.
        var panel = application.GetRibbonPanels("X-PORT")
            .FirstOrDefault(item => item.Name == "IFC-eksport") ??
            application.CreateRibbonPanel("X-PORT", "IFC-eksport");
        Add(
            panel, "TalreVio.Portable.Export", "Eksportér IFC", typeof(ExportCommand), false,
            "Gem hovedmodel og indlæste links som IFC i en mappe, du vælger. Tilføj derefter filerne på talrevio.example.");
        Add(
            panel, "TalreVio.Portable.BCF", "Åbn BCF", typeof(BcfCommand), true,
            "Find bygningsdele fra en BCF 2.1-fil i den åbne Revit-model via IFC GlobalId.");
        return Result.Succeeded;
    }

    private static void Add(RibbonPanel panel, string id, string label, Type command, bool incoming, string description)
    {
        // A button whose id is already on the panel is skipped, so it is not added twice.
        if (panel.GetItems().Any(item => item.Name == id)) return;
        var data = new PushButtonData(id, label, Assembly.GetExecutingAssembly().Location, command.FullName!)
        {
            LargeImage = RibbonIcons.Create(incoming),
            Image = RibbonIcons.Create(incoming),
            AvailabilityClassName = typeof(ExportAvailability).FullName,
            ToolTip = description
        };
        panel.AddItem(data);
    }

    public Result OnShutdown(UIControlledApplication application) => Result.Succeeded;
}

public sealed class ExportAvailability : IExternalCommandAvailability
{
    public bool IsCommandAvailable(UIApplication applicationData, CategorySet selectedCategories)
    {
        var document = applicationData.ActiveUIDocument?.Document;
        // Both buttons use this check, so each is enabled only when an active, valid document
        // exists that is not a family document.
        return document is not null && document.IsValidObject && !document.IsFamilyDocument;
    }
}
