// Stand-in of Revit's API for building and testing X-PORT without Revit: IFC export options and scopes.
using System.Runtime.CompilerServices;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.DB.IFC
{
    public enum IFCVersion { IFC2x3CV2 }

    public class IFCExportOptions : APIObject
    {
        private readonly Dictionary<string, string> options = [];
        public IFCVersion FileVersion { get; set; }
        public ElementId FilterViewId { get; set; } = ElementId.InvalidElementId;
        public bool ExportBaseQuantities { get; set; }
        public bool WallAndColumnSplitting { get; set; }
        public int SpaceBoundaryLevel { get; set; }
        /// <summary>
        /// The stub only stores the option in a private dictionary that nothing reads, whereas
        /// Revit passes added options on to the IFC exporter.
        /// </summary>
        public void AddOption(string name, string value) => options[name] = value;
    }

    public class IFCLinkDocumentExportScope : APIObject
    {
        public IFCLinkDocumentExportScope(Document document) { }
    }

    public class IFCParameterTemplate
    {
        private static readonly ConditionalWeakTable<Document, IFCParameterTemplate> templates = new();
        public bool ExportIFCBaseQuantities { get; set; }
        public bool ExportIFCCommonPropertySets { get; set; }
        public bool ExportRevitElementParameters { get; set; }
        public static IFCParameterTemplate GetOrCreateInSessionTemplate(Document document) => templates.GetValue(document, _ => new());
    }
}

namespace Revit.IFC.Export.Utility
{
    public static class ExportOptionsCache
    {
        public static Document? HostDocument { get; set; }
    }
}
