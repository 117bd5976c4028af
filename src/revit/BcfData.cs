/*
 * Reads a BCF 2.1 zip archive into one BcfIssue per topic whose viewpoint selects at least one IFC
 * GlobalId. Load checks the archive limits and version, then pairs each markup.bcf with its
 * viewpoint file in the same folder, parsing both through Read. From each pair it collects the
 * selected GlobalIds, per-GUID model identities, a clipping-box centre and the camera vectors. Any
 * malformed input aborts the whole load with InvalidDataException instead of skipping the topic.
 */
using System.Globalization;
using System.IO.Compression;
using System.Numerics;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace TalreVio.Revit;

public sealed class BcfIssue
{
    /// <summary>
    /// Centre of the clipping box, or null when the viewpoint gives no complete axis-aligned box.
    /// </summary>
    public double[]? Point { get; init; }
    public override string ToString() => Title;
    public string Title { get; init; } = "Kollision";
    public string Description { get; init; } = "";
    public string Filename { get; init; } = "";
    public string[] Guids { get; init; } = [];
    public IReadOnlyDictionary<string, BcfComponentSource> Sources { get; init; } = new Dictionary<string, BcfComponentSource>();
    public double[] Direction { get; init; } = [-1, 1, -0.75];
    public double[] Up { get; init; } = [0, 0, 1];
}

public sealed class BcfComponentSource
{
    private BcfComponentSource(string key, long id)
    {
        ModelKey = key;
        ElementId = id;
    }

    public string ModelKey { get; }
    public long ElementId { get; }

    public static BcfComponentSource Parse(string value)
    {
        // Needs a lowercase 64-hex-digit key and an id without a leading zero. Nineteen digits can
        // still exceed long.MaxValue (for example 9999999999999999999), so TryParse is what
        // rejects overflow.
        var match = Regex.Match(value, @"\Axport:([0-9a-f]{64}):([1-9][0-9]{0,18})\z");
        if (!match.Success || !long.TryParse(match.Groups[2].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var id))
            throw new InvalidDataException("BCF indeholder en ugyldig X-PORT-modelidentitet.");
        return new(match.Groups[1].Value, id);
    }

    public bool Matches(string key, long id) => ModelKey == key && ElementId == id;
}

public static class BcfData
{
    /// <summary>
    /// 22 characters of 6 bits hold 132 bits, so a 128-bit GUID leaves the first character below 4,
    /// hence [0-3].
    /// </summary>
    public static bool ValidGuid(string? value) => value is not null && Regex.IsMatch(value, @"\A[0-3][0-9A-Za-z_$]{21}\z");

    public static string Compress(Guid value)
    {
        // The leading "0" keeps the BigInteger positive. With AllowHexSpecifier, a first hex digit
        // of 8 or more would otherwise be read as negative.
        var number = BigInteger.Parse("0" + value.ToString("N"), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture);
        const string chars = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz_$";
        var result = new char[22];
        // Fills from the right, six bits per character; a number of 65 ends in "11" because 65 =
        // 1·64 + 1.
        for (var i = 21; i >= 0; i--)
        {
            result[i] = chars[(int)(number % 64)];
            number /= 64;
        }
        return new(result);
    }

    private static XDocument Read(ZipArchiveEntry entry)
    {
        // Length is the uncompressed size, so oversized entries are rejected before they are
        // opened; DTDs are refused and nothing external is resolved.
        if (entry.Length > 1_000_000) throw new InvalidDataException("Et BCF-emne er for stort.");
        using var stream = entry.Open();
        var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 1_000_000 };
        using var reader = XmlReader.Create(stream, settings);
        return XDocument.Load(reader);
    }

    private static double[]? Vector(XElement? element)
    {
        // An absent element gives null so callers can fall back, but a present one needs finite X,
        // Y and Z children.
        if (element is null) return null;
        var result = new double[3];
        for (var i = 0; i < 3; i++)
            if (!double.TryParse(element.Element("XYZ"[i].ToString())?.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out result[i]) || !double.IsFinite(result[i]))
                throw new InvalidDataException("BCF indeholder ugyldige koordinater.");
        return result;
    }

    public static IReadOnlyList<BcfIssue> Load(string path)
    {
        // Rejects files over 50 MB, archives with more than 10,000 entries, and any bcf.version
        // whose VersionId is not exactly "2.1".
        if (new FileInfo(path).Length > 50L * 1024 * 1024) throw new InvalidDataException("BCF-filen må højst fylde 50 MB.");
        using var archive = ZipFile.OpenRead(path);
        if (archive.Entries.Count > 10_000) throw new InvalidDataException("BCF-filen indeholder for mange filer.");
        var version = Read(archive.GetEntry("bcf.version") ?? throw new InvalidDataException("Filen mangler BCF-version."));
        if ((string?)version.Root?.Attribute("VersionId") != "2.1")
            throw new InvalidDataException("Denne knap understøtter BCF 2.1. Eksportér filen fra X-PORT som BCF 2.1.");

        var issues = new List<BcfIssue>();
        // Matches by the "/markup.bcf" suffix, so only markups inside a folder are read.
        foreach (var markupEntry in archive.Entries.Where(e => e.FullName.EndsWith("/markup.bcf", StringComparison.OrdinalIgnoreCase)))
        {
            var markup = Read(markupEntry).Root;
            if (markup?.Name != "Markup") throw new InvalidDataException("Ugyldigt BCF-emne.");
            // Only the first Viewpoint is used, and a topic without one is skipped.
            var viewFile = markup.Element("Viewpoints")?.Element("Viewpoint")?.Value;
            if (string.IsNullOrWhiteSpace(viewFile)) continue;
            if (viewFile.Contains('/') || viewFile.Contains('\\') || viewFile.Contains(':') || viewFile.Contains(".."))
                throw new InvalidDataException("BCF-visningen skal ligge i samme emnemappe.");
            // The viewpoint must be a bare file name, resolved against the markup's folder
            // (everything up to the last '/').
            var folder = markupEntry.FullName[..(markupEntry.FullName.LastIndexOf('/') + 1)];
            var viewEntry = archive.GetEntry(folder + viewFile) ?? throw new InvalidDataException("BCF-visningen mangler.");
            var view = Read(viewEntry);
            if (view.Root?.Name != "VisualizationInfo") throw new InvalidDataException("Ugyldig BCF-visning.");
            // A missing IfcGuid becomes "", so ValidGuid below rejects it; duplicates are removed
            // before the 1,000 limit applies.
            var selected = view.Root.Element("Components")?.Element("Selection")
                ?.Elements("Component").Select(e => (string?)e.Attribute("IfcGuid") ?? "").Distinct().ToArray() ?? [];
            if (selected.Length == 0) continue;
            if (selected.Length > 1_000 || selected.Any(g => !ValidGuid(g))) throw new InvalidDataException("BCF-valget har manglende eller ugyldige IFC GlobalId’er.");
            var sources = new Dictionary<string, BcfComponentSource>(StringComparer.Ordinal);
            // Walks the raw components again, where guid cannot be null because every GUID already
            // passed ValidGuid; a repeated GUID must carry the same identity.
            foreach (var component in view.Root.Element("Components")!.Element("Selection")!.Elements("Component"))
            {
                if (component.Element("OriginatingSystem")?.Value != "X-PORT Revit") continue;
                var guid = (string?)component.Attribute("IfcGuid");
                // A missing AuthoringToolId becomes "", which Parse rejects.
                var source = BcfComponentSource.Parse(component.Element("AuthoringToolId")?.Value ?? "");
                if (sources.TryGetValue(guid!, out var existing) && !existing.Matches(source.ModelKey, source.ElementId))
                    throw new InvalidDataException("Samme IFC GUID har modstridende modelidentiteter i BCF.");
                sources[guid!] = source;
            }

            var clippingPlanes = view.Root.Element("ClippingPlanes")?.Elements("ClippingPlane").ToArray() ?? [];
            double[]? point = null;
            double?[] low = new double?[3], high = new double?[3];
            // Needs exactly six planes. A normal within 1e-7 of a unit axis sets that axis's low
            // bound (negative) or high bound (positive); later planes overwrite earlier ones.
            // Example: x planes at 2 (normal -X) and 6 (normal +X) give x = 4, provided every axis
            // has low below high.
            if (clippingPlanes.Length == 6)
            {
                foreach (var plane in clippingPlanes)
                {
                    var location = Vector(plane.Element("Location"));
                    var normal = Vector(plane.Element("Direction"));
                    if (location is null || normal is null) continue;
                    for (var i = 0; i < 3; i++)
                    {
                        if (Math.Abs(Math.Abs(normal[i]) - 1) >= 1e-7 || !Enumerable.Range(0, 3).Where(j => j != i).All(j => Math.Abs(normal[j]) < 1e-7)) continue;
                        if (normal[i] < 0) low[i] = location[i]; else high[i] = location[i];
                    }
                }
                if (Enumerable.Range(0, 3).All(i => low[i].HasValue && high[i].HasValue && low[i] < high[i]))
                    point = Enumerable.Range(0, 3).Select(i => (low[i]!.Value + high[i]!.Value) / 2).ToArray();
            }

            // An orthogonal camera wins over a perspective one, and missing vectors fall back to
            // BcfIssue's defaults.
            var camera = view.Root.Element("OrthogonalCamera") ?? view.Root.Element("PerspectiveCamera");
            issues.Add(new BcfIssue
            {
                Title = markup.Element("Topic")?.Element("Title")?.Value ?? "Kollision",
                Description = markup.Element("Topic")?.Element("Description")?.Value ?? "",
                Filename = markup.Element("Header")?.Element("File")?.Element("Filename")?.Value ?? "",
                Guids = selected,
                Sources = sources,
                Point = point,
                Direction = Vector(camera?.Element("CameraDirection")) ?? [-1, 1, -0.75],
                Up = Vector(camera?.Element("CameraUpVector")) ?? [0, 0, 1]
            });
        }
        // An archive without any usable topic is an error, not an empty list.
        if (issues.Count == 0) throw new InvalidDataException("Ingen BCF-emner med valgte IFC GlobalId’er blev fundet.");
        return issues;
    }
}
