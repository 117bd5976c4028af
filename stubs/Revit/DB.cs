// Stand-in of Revit's API for building and testing X-PORT without Revit: documents, elements, transactions and views.
using System.Collections;
using System.Runtime.CompilerServices;

namespace Autodesk.Revit.DB
{
    public enum BuiltInParameter { IFC_GUID, RBS_PIPE_OUTER_DIAMETER, RBS_PIPE_DIAMETER_PARAM }
    public enum StorageType { None, Double, String }
    public enum TransactionStatus { Uninitialized, Started, RolledBack, Committed }
    public enum ViewFamily { Invalid, ThreeDimensional }

    public class ElementId(long value)
    {
        public static ElementId InvalidElementId => new(-1);
        public long Value => value;
        public override bool Equals(object? obj) => obj is ElementId other && other.Value == value;
        public override int GetHashCode() => value.GetHashCode();
        public static bool operator ==(ElementId? a, ElementId? b) => a?.Value == b?.Value;
        public static bool operator !=(ElementId? a, ElementId? b) => !(a == b);
    }

    public class Document
    {
        internal List<Element> Elements { get; } = [];
        public string Title { get; set; } = "";
        public string PathName { get; set; } = "";
        public bool IsValidObject { get; set; } = true;
        public bool IsFamilyDocument { get; set; }
        public bool IsReadOnly { get; set; }
        public bool IsModifiable { get; internal set; }
        public ModelPath? CloudModelPath { get; set; }
        public ModelPath? CentralModelPath { get; set; }
        public bool IsModelInCloud => CloudModelPath is not null;
        public bool IsWorkshared => CentralModelPath is not null;
        public ModelPath GetCloudModelPath() => CloudModelPath!;
        public ModelPath? GetWorksharingCentralModelPath() => CentralModelPath;
        public Units GetUnits() => new();
        public Element GetElement(ElementId id) => Elements.Find(element => element.Id == id)!;

        /// <summary>Writes an IFC2X3 STEP file with one entity line per element.</summary>
        public bool Export(string folder, string name, IFC.IFCExportOptions options)
        {
            // The options argument is ignored and every element becomes one proxy line. Revit's
            // exporter, by contrast, is driven by those options.
            var entities = Elements.Select((element, index) =>
                $"#{index + 1}=IFCBUILDINGELEMENTPROXY('{element.ExportId}',$,'{element.Name.Replace("'", "''")}',$,$,$,$,$,$);");
            File.WriteAllLines(Path.Combine(folder, name), [
                "ISO-10303-21;", "HEADER;", "FILE_DESCRIPTION(('ViewDefinition [CoordinationView_V2.0]'),'2;1');",
                $"FILE_NAME('{name}','{DateTime.UtcNow:s}',(''),(''),'','','');", "FILE_SCHEMA(('IFC2X3'));", "ENDSEC;",
                "DATA;", ..entities, "ENDSEC;", "END-ISO-10303-21;"]);
            return true;
        }
    }

    public class Parameter(object? value)
    {
        public StorageType StorageType => value switch { double => StorageType.Double, string => StorageType.String, _ => StorageType.None };
        public bool HasValue => value is not null;
        public double AsDouble() => value is double number ? number : 0;
        public string? AsString() => value as string;
    }

    public class Element
    {
        private readonly Dictionary<BuiltInParameter, Parameter> parameters = [];

        public Element(Document document)
        {
            Document = document;
            Id = new(document.Elements.Count + 1);
            document.Elements.Add(this);
        }

        public Document Document { get; }
        public ElementId Id { get; }
        public string Name { get; set; } = "";
        internal Guid ExportId { get; } = Guid.NewGuid();
        public string UniqueId => ExportId + "-" + Id.Value.ToString("x8");
        public List<Solid> Solids { get; } = [];
        public void Set(BuiltInParameter id, object value) => parameters[id] = new(value);
        public Parameter? get_Parameter(BuiltInParameter id) => parameters.GetValueOrDefault(id);
        /// <summary>
        /// Options are ignored, and the result is never null, even for an element without solids.
        /// Revit returns null for an element that has no geometry.
        /// </summary>
        public GeometryElement? get_Geometry(Options options) => new(Solids);

        /// <summary>
        /// The view argument is ignored. In Revit, passing a view gives the box as seen in that
        /// view.
        /// </summary>
        public BoundingBoxXYZ? get_BoundingBox(View? view) => Solids.Count == 0 ? null : new()
        {
            Min = new(Solids.Min(s => s.Min.X), Solids.Min(s => s.Min.Y), Solids.Min(s => s.Min.Z)),
            Max = new(Solids.Max(s => s.Max.X), Solids.Max(s => s.Max.Y), Solids.Max(s => s.Max.Z))
        };
    }

    public class ElementType(Document document) : Element(document) { }
    public class ViewFamilyType(Document document) : ElementType(document) { public ViewFamily ViewFamily { get; set; } }
    public class View(Document document) : Element(document) { }

    public class View3D(Document document) : View(document)
    {
        /// <summary>
        /// The type id is ignored and no open transaction is required. Revit throws when the
        /// document is being modified outside a transaction.
        /// </summary>
        public static View3D CreateIsometric(Document document, ElementId viewFamilyTypeId) => new(document);

        /// <summary>Turning the camera is Revit's display; the stand-in draws nothing.</summary>
        public void SetOrientation(ViewOrientation3D newViewOrientation3D) { }
    }

    public class ViewOrientation3D : APIObject
    {
        public ViewOrientation3D(XYZ eyePosition, XYZ upDirection, XYZ forwardDirection) { }
    }

    public class RevitLinkInstance(Document document) : Element(document)
    {
        public Document? LinkDocument { get; set; }
        public Transform Transform { get; set; } = Transform.Identity;
        public Document? GetLinkDocument() => LinkDocument;
        public Transform GetTransform() => Transform;
    }

    public class InsulationLiningBase(Document document, ElementId hostElementId) : Element(document)
    {
        public ElementId HostElementId => hostElementId;
        public double Thickness { get; set; }

        public static ICollection<ElementId> GetInsulationIds(Document document, ElementId hostElementId) =>
            document.Elements.OfType<InsulationLiningBase>().Where(item => item.HostElementId == hostElementId).Select(item => item.Id).ToList();
    }

    public class FilteredElementCollector(Document document) : IEnumerable<Element>
    {
        private Func<Element, bool> filter = _ => true;

        public FilteredElementCollector OfClass(Type type) => Where(type.IsInstanceOfType);
        public FilteredElementCollector WhereElementIsNotElementType() => Where(element => element is not ElementType);
        public IEnumerator<Element> GetEnumerator() => document.Elements.Where(filter).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        private FilteredElementCollector Where(Func<Element, bool> next)
        {
            var previous = filter;
            filter = element => previous(element) && next(element);
            return this;
        }
    }

    public class Transaction : APIObject
    {
        private readonly Document document;
        private TransactionStatus status;
        private List<Element> before = [];
        public Transaction(Document document, string name) => this.document = document;
        public TransactionStatus GetStatus() => status;

        public TransactionStatus Start()
        {
            if (document.IsModifiable || document.IsReadOnly) throw new Exceptions.InvalidOperationException("Dokumentet kan ikke ændres nu.");
            before = [.. document.Elements];
            document.IsModifiable = true;
            return status = TransactionStatus.Started;
        }

        public TransactionStatus Commit() => End(TransactionStatus.Committed);

        /// <summary>
        /// Only the element list is restored, so changed names, parameters or solids stay changed.
        /// Revit undoes every change made in the transaction.
        /// </summary>
        public TransactionStatus RollBack()
        {
            document.Elements.Clear();
            document.Elements.AddRange(before);
            return End(TransactionStatus.RolledBack);
        }

        private TransactionStatus End(TransactionStatus end)
        {
            document.IsModifiable = false;
            return status = end;
        }

        public override void Dispose()
        {
            if (status == TransactionStatus.Started) RollBack();
        }
    }

    public static class ExportUtils
    {
        public static Guid GetExportId(Document document, ElementId elementId) => document.GetElement(elementId).ExportId;
    }

    public class ModelPath(string path, Guid projectGuid = default, Guid modelGuid = default) : APIObject
    {
        internal string Path => path;
        public Guid GetProjectGUID() => projectGuid;
        public Guid GetModelGUID() => modelGuid;
    }

    public static class ModelPathUtils
    {
        public static string ConvertModelPathToUserVisiblePath(ModelPath path) => path.Path;
    }

    /// <summary>A unit, with how many of it make one foot (Revit's internal length unit).</summary>
    public class ForgeTypeId(string typeId, double perFoot = 1)
    {
        public string TypeId => typeId;
        internal double PerFoot => perFoot;
    }

    public static class SpecTypeId { public static ForgeTypeId Length => new("autodesk.spec.aec:length-2.0.0"); }
    public static class UnitTypeId { public static ForgeTypeId Millimeters => new("autodesk.unit.unit:millimeters-1.0.1", 304.8); }
    public class FormatOptions(ForgeTypeId unit) { public ForgeTypeId GetUnitTypeId() => unit; }
    /// <summary>
    /// This always reports millimetres, whatever the spec or project settings. Revit returns the
    /// format chosen for the project.
    /// </summary>
    public class Units { public FormatOptions GetFormatOptions(ForgeTypeId specTypeId) => new(UnitTypeId.Millimeters); }
    public static class UnitUtils { public static double ConvertFromInternalUnits(double value, ForgeTypeId unitTypeId) => value * unitTypeId.PerFoot; }

    public class InCanvasControlData : APIObject
    {
        public InCanvasControlData(string imagePath, XYZ position) { }
    }

    /// <summary>Temporary graphics are Revit's display; the stand-in only numbers the controls.</summary>
    public class TemporaryGraphicsManager
    {
        private static readonly ConditionalWeakTable<Document, TemporaryGraphicsManager> managers = new();
        private int count;
        public static TemporaryGraphicsManager GetTemporaryGraphicsManager(Document document) => managers.GetValue(document, _ => new());
        public int AddControl(InCanvasControlData data, ElementId dbViewId) => count++;
        public void SetTooltip(int index, string tooltip) { }
    }
}

namespace Autodesk.Revit.DB.Plumbing
{
    public class Pipe(Document document) : Element(document) { }
}
