/*
 * Lets the user review a BCF 2.1 file in an open Revit project. After the file is picked, a new
 * isometric 3D view is created and a modeless window lists the issues. The button stores a closure
 * in a BcfReviewAction and raises an ExternalEvent, so Check runs later inside Revit's API context
 * against that view. Check uses Find to match the issue's IFC GlobalIds in the host model and its
 * loaded links. It then aims the camera, selects host elements and reports what it found.
 */
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace TalreVio.Revit;

[Transaction(TransactionMode.Manual)]
public sealed class BcfCommand : IExternalCommand
{
    /// <summary>
    /// 10 mm expressed in feet, Revit's internal length unit (about 0.0328 ft). A BCF point counts
    /// as lying at a found solid when it is within this distance.
    /// </summary>
    private const double PointToleranceFeet = 10 / 304.8;

    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        var uiDocument = commandData.Application.ActiveUIDocument;
        var document = uiDocument?.Document;
        if (uiDocument is null || document is null || !document.IsValidObject || document.IsFamilyDocument)
        {
            TaskDialog.Show("X-PORT", "Åbn et Revit-projekt, og tryk på knappen igen.");
            return Result.Cancelled;
        }

        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "X-PORT · Vælg BCF-fil",
            Filter = "BCF 2.1 (*.bcf;*.bcfzip)|*.bcf;*.bcfzip"
        };
        if (dialog.ShowDialog() != true) return Result.Cancelled;

        IReadOnlyList<BcfIssue> issues;
        string? hostKey = null;
        try
        {
            issues = BcfData.Load(dialog.FileName);
            // The host key is needed only to check component sources, so it is computed only when
            // some issue has one. An unsaved document makes FromDocument throw
            // InvalidOperationException, and the catch below turns that into a message. Because of
            // this, Find can count on having a key whenever a source exists.
            if (issues.Any(issue => issue.Sources.Count > 0)) hostKey = RevitModelIdentity.FromDocument(document);
        }
        catch (Exception exception) when (exception is InvalidDataException or IOException or InvalidOperationException)
        {
            TaskDialog.Show("X-PORT · BCF", exception.Message);
            return Result.Cancelled;
        }

        View3D view;
        using (var transaction = new Transaction(document, "X-PORT · BCF-visning"))
        {
            transaction.Start();
            var type = new FilteredElementCollector(document).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                .First(item => item.ViewFamily == ViewFamily.ThreeDimensional);
            view = View3D.CreateIsometric(document, type.Id);
            transaction.Commit();
        }
        // This is set after Commit, because Revit will not change the active view while a
        // transaction is open.
        uiDocument.ActiveView = view;

        // The action is bound to the new view's id. As the tests show, it runs its Action only
        // while that view is active.
        var action = new BcfReviewAction(document, view.Id);
        var externalEvent = ExternalEvent.Create(action);
        var list = new ListBox { ItemsSource = issues, SelectedIndex = 0, MaxHeight = 320 };
        var button = new Button { Content = "Vis valgt emne", Margin = new Thickness(0, 8, 0, 0) };
        // Code in the modeless window runs outside Revit's API context. The click therefore only
        // stores which issue to show and raises the event. Each click replaces the previous
        // Action.
        button.Click += (_, _) =>
        {
            if (list.SelectedItem is not BcfIssue issue) return;
            action.Action = ui => Check(ui, view, issue, hostKey);
            externalEvent.Raise();
        };
        var panel = new StackPanel { Margin = new Thickness(12) };
        panel.Children.Add(list);
        panel.Children.Add(button);
        new Window { Title = "X-PORT · BCF", Width = 360, SizeToContent = SizeToContent.Height, Topmost = true, Content = panel }.Show();
        return Result.Succeeded;
    }

    private static void Check(UIDocument uiDocument, View3D view, BcfIssue issue, string? hostKey)
    {
        var document = uiDocument.Document;
        var found = Find(document, issue, hostKey);
        // Only host element ids can be selected and shown. Linked elements still count toward the
        // camera position and appear in the report.
        var own = found.Where(item => item.Link is null).Select(item => item.Element.Id).ToList();
        // BCF coordinates are in metres, and dividing by 0.3048 gives feet, so 1 m becomes about
        // 3.281 ft.
        var point = issue.Point is { } p ? new XYZ(p[0], p[1], p[2]) / 0.3048 : null;

        var centres = found
            .Select(item => (Box: item.Element.get_BoundingBox(null), item.Link))
            .Where(item => item.Box is not null)
            .Select(item => item.Link is null ? (item.Box!.Min + item.Box.Max) / 2 : item.Link.GetTransform().OfPoint((item.Box!.Min + item.Box.Max) / 2))
            .ToList();
        // The eye is the BCF point if there is one, otherwise the mean of the box centres. For
        // example, centres (0,0,0) and (2,4,0) give (1,2,0). With neither, the view keeps its
        // orientation.
        var eye = point ?? (centres.Count > 0 ? centres.Aggregate((a, b) => a + b) / centres.Count : null);
        if (eye is not null)
        {
            var forward = new XYZ(issue.Direction[0], issue.Direction[1], issue.Direction[2]).Normalize();
            var up = new XYZ(issue.Up[0], issue.Up[1], issue.Up[2]);
            // ViewOrientation3D needs up to be perpendicular to forward, so up loses its component
            // along forward. With forward (0,0,-1) and up (0,1,1), up·forward = -1, and up becomes
            // (0,1,0).
            view.SetOrientation(new ViewOrientation3D(eye, (up - forward * up.DotProduct(forward)).Normalize(), forward));
        }
        uiDocument.Selection.SetElementIds(own);
        if (own.Count > 0) uiDocument.ShowElements(own);

        var text = new List<string> { issue.Description, "IFC-fil: " + issue.Filename };
        foreach (var (element, _) in found)
        {
            var dimensions = BcfGeometry.Dimensions(element);
            text.Add(ModelIdentity.DisplayName(element.Document.Title) + " · " + element.Name + " (id " + element.Id.Value + ")" +
                     (dimensions.Length > 0 ? "\n" + dimensions : ""));
        }
        if (found.Count == 0) text.Add("Ingen af emnets IFC GlobalId’er findes i den åbne model eller dens indlæste links.");
        if (point is not null)
        {
            // For a linked element, the point is moved into the link's coordinates by the inverse
            // transform, rather than moving the geometry. GeometryInstance entries are unwrapped
            // before solids are taken, and null geometry counts as none.
            var near = found.Any(item => BcfGeometry.NearGeometry(
                (item.Element.get_Geometry(new Options()) ?? Enumerable.Empty<GeometryObject>())
                    .SelectMany(geometry => geometry is GeometryInstance instance ? (IEnumerable<GeometryObject>)instance.GetInstanceGeometry() : [geometry]).OfType<Solid>(),
                item.Link is null ? point : item.Link.GetTransform().Inverse.OfPoint(point), PointToleranceFeet));
            text.Add(near ? "BCF-punktet ligger ved de fundne bygningsdele." : "BCF-punktet ligger ikke ved de fundne bygningsdele.");
            if (near) text.Add(BcfMarker.Add(document, view, point, issue.Title));
        }
        new TaskDialog("X-PORT · BCF")
        {
            MainInstruction = issue.Title,
            MainContent = string.Join("\n\n", text.Where(line => line.Length > 0)),
            CommonButtons = TaskDialogCommonButtons.Close
        }.Show();
    }

    /// <summary>
    /// The host model is searched first, then each link instance whose document is loaded, each
    /// with its own key. The result is a list of (element, link) pairs, with link null for host
    /// elements. A document placed by two instances is searched twice.
    /// </summary>
    internal static List<(Element Element, RevitLinkInstance? Link)> Find(Document document, BcfIssue issue, string? hostKey)
    {
        var models = new List<(Document Model, RevitLinkInstance? Link, string? Key)> { (document, null, hostKey) };
        foreach (var link in new FilteredElementCollector(document).OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>())
            if (link.GetLinkDocument() is { } linked)
                models.Add((linked, link, hostKey is null ? null : ModelIdentity.HashLink(hostKey, link.UniqueId)));

        var found = new List<(Element, RevitLinkInstance?)>();
        foreach (var (model, link, key) in models)
            foreach (var element in new FilteredElementCollector(model).WhereElementIsNotElementType())
            {
                var parameter = element.get_Parameter(BuiltInParameter.IFC_GUID)?.AsString();
                // A stored IFC GUID wins if BcfData.ValidGuid accepts it. Otherwise the element's
                // export id is compressed into the 22-character GlobalId form.
                var guid = BcfData.ValidGuid(parameter) ? parameter! : BcfData.Compress(ExportUtils.GetExportId(model, element.Id));
                // A GlobalId with no source matches any element carrying it. With a source, both
                // the model key and the element id must agree. key! is non-null there, because
                // Execute computes the host key whenever any issue has sources.
                if (issue.Guids.Contains(guid) && (!issue.Sources.TryGetValue(guid, out var source) || source.Matches(key!, element.Id.Value)))
                    found.Add((element, link));
            }
        return found;
    }
}
