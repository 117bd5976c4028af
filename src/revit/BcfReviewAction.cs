/*
 * Runs one pending UI action when the external event fires, but only for the given document and
 * while the given view is active. Callers set Action before raising the event.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace TalreVio.Revit;

internal sealed class BcfReviewAction(Document document, ElementId viewId) : IExternalEventHandler
{
    public Action<UIDocument>? Action { get; set; }
    public string GetName() => "X-PORT · BCF-kontrol";

    public void Execute(UIApplication application)
    {
        // Cleared before running, so each raise consumes the action at most once, even when it
        // throws.
        var action = Action;
        Action = null;
        var uiDocument = application.ActiveUIDocument;
        if (action is null || uiDocument is null || uiDocument.Document != document || !document.IsValidObject) return;
        if (uiDocument.ActiveView.Id != viewId)
        {
            TaskDialog.Show("X-PORT · BCF", "Gå tilbage til kollisionens 3D-visning for at bruge kontrolknapperne.");
            return;
        }
        try
        {
            action(uiDocument);
            uiDocument.RefreshActiveView();
        }
        catch (Autodesk.Revit.Exceptions.InvalidOperationException exception) { TaskDialog.Show("X-PORT · BCF", exception.Message); }
        catch (Autodesk.Revit.Exceptions.ArgumentException exception) { TaskDialog.Show("X-PORT · BCF", exception.Message); }
    }
}
