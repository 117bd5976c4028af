/*
 * Supports clash review in Revit. NearGeometry decides whether a point lies inside or within a
 * tolerance of any of several solids. Dimensions builds Danish text describing a pipe's diameters
 * and its insulation.
 */
using System.Globalization;

using Autodesk.Revit.DB;

namespace TalreVio.Revit;

internal static class BcfGeometry
{
    public static bool NearGeometry(IEnumerable<Solid> solids, XYZ point, double tolerance)
    {
        foreach (var solid in solids)
        {
            try
            {
                // A segment 2·tolerance long along X, centred on the point; any inside part
                // counts, catching interior points far from every face.
                using var line = Line.CreateBound(point - XYZ.BasisX * tolerance, point + XYZ.BasisX * tolerance);
                using var options = new SolidCurveIntersectionOptions { ResultType = SolidCurveIntersectionMode.CurveSegmentsInside };
                using var intersection = solid.IntersectWithCurve(line, options);
                if (intersection.SegmentCount > 0) return true;
                // Otherwise the point counts if its projection onto a face lies within tolerance.
                // A Revit exception on a solid moves on to the next solid, and no hit or no solids
                // returns false.
                foreach (Face face in solid.Faces)
                {
                    var projection = face.Project(point);
                    if (projection is not null && projection.Distance <= tolerance) return true;
                }
            }
            catch (Autodesk.Revit.Exceptions.InvalidOperationException) { }
            catch (Autodesk.Revit.Exceptions.ArgumentException) { }
        }
        return false;
    }

    public static string Dimensions(Element element)
    {
        // Revit lengths are in feet at 304.8 mm each, formatted in Danish style, so 0.2 feet
        // becomes "60,96 mm".
        string Mm(double feet) => (feet * 304.8).ToString("0.##", CultureInfo.GetCultureInfo("da-DK")) + " mm";
        double? Parameter(BuiltInParameter id)
        {
            var parameter = element.get_Parameter(id);
            return parameter is not null && parameter.StorageType == StorageType.Double && parameter.HasValue ? parameter.AsDouble() : null;
        }
        // Any element that is not a pipe yields an empty string.
        if (element is not Autodesk.Revit.DB.Plumbing.Pipe) return "";
        var outerDiameter = Parameter(BuiltInParameter.RBS_PIPE_OUTER_DIAMETER);
        var nominalDiameter = Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM);
        var text = outerDiameter.HasValue ? "Rørets udvendige diameter: Ø" + Mm(outerDiameter.Value) : "Udvendig diameter: ikke oplyst";
        if (nominalDiameter.HasValue) text += "\nNominel diameter: Ø" + Mm(nominalDiameter.Value);
        try
        {
            var insulationIds = InsulationLiningBase.GetInsulationIds(element.Document, element.Id);
            var insulations = insulationIds.Select(element.Document.GetElement).OfType<InsulationLiningBase>().ToArray();
            if (insulationIds.Count == 0) return text + "\nIsolering: ingen tilknyttet i Revit";
            // Ids that do not resolve to insulation make the counts differ, which is reported
            // instead of a partial list.
            if (insulations.Length != insulationIds.Count) return text + "\nIsolering: kunne ikke læses fuldstændigt";
            foreach (var insulation in insulations)
            {
                text += "\nIsolering: " + Mm(insulation.Thickness) + " · " + insulation.Name;
                // Adds twice the thickness to the outer diameter, so 60.96 mm with 30 mm
                // insulation gives Ø120,96 mm.
                if (outerDiameter.HasValue) text += "\nUdvendigt mål med denne isolering: Ø" + Mm(outerDiameter.Value + 2 * insulation.Thickness);
            }
            return text;
        }
        catch (Autodesk.Revit.Exceptions.ArgumentException) { return text + "\nIsolering: kunne ikke kontrolleres"; }
    }
}
