/*
 * Exercises BCF import against Revit objects built in memory. Zip writes a minimal BCF archive
 * into a fresh temp folder, and Component and Plane build its viewpoint XML. Project builds a host
 * model holding a wall and a loaded link holding a duct. The tests check loading and matching
 * through Find, refusal of malformed archives, GlobalId compression, filtering by component
 * source, the choice of model key, the review action's view check and pipe dimension text.
 */
using System.IO.Compression;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;

namespace TalreVio.Revit.Tests;

public class BcfTests
{
    private static string Zip(string version, params (string Folder, string Selection, string Extra)[] topics)
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("xport-bcf-").FullName, "emner.bcfzip");
        // The using declaration disposes the archive as the method ends, which finishes the zip
        // before the caller reads it.
        using var archive = ZipFile.Open(path, ZipArchiveMode.Create);
        void Write(string name, string text)
        {
            using var writer = new StreamWriter(archive.CreateEntry(name).Open());
            writer.Write(text);
        }
        Write("bcf.version", $"<Version VersionId=\"{version}\" />");
        foreach (var (folder, selection, extra) in topics)
        {
            // Each topic becomes folder/markup.bcf plus folder/viewpoint.bcfv. The topic named ude
            // points its viewpoint at ../a/viewpoint.bcfv, outside its own folder, and a later
            // test expects Load to refuse that.
            Write(folder + "/markup.bcf", $"<Markup><Header><File><Filename>bolig.ifc</Filename></File></Header><Topic><Title>Emne {folder}</Title></Topic>" +
                                          $"<Viewpoints><Viewpoint>{(folder == "ude" ? "../a/viewpoint.bcfv" : "viewpoint.bcfv")}</Viewpoint></Viewpoints></Markup>");
            Write(folder + "/viewpoint.bcfv", $"<VisualizationInfo><Components><Selection>{selection}</Selection></Components>{extra}</VisualizationInfo>");
        }
        return path;
    }

    /// <summary>
    /// With a key, the component carries an AuthoringToolId of the form xport:key:id, the same text
    /// BcfComponentSource.Parse reads as a source.
    /// </summary>
    private static string Component(string guid, string? key = null, long id = 0) =>
        $"<Component IfcGuid=\"{guid}\">" + (key is null ? "" : $"<OriginatingSystem>X-PORT Revit</OriginatingSystem><AuthoringToolId>xport:{key}:{id}</AuthoringToolId>") + "</Component>";

    /// <summary>
    /// Builds one clipping plane at the given coordinate on one axis, with its normal along (+1) or
    /// against (-1) that axis. The other coordinates are 0.
    /// </summary>
    private static string Plane(string axis, double location, int direction) =>
        $"<ClippingPlane><Location><X>{(axis == "X" ? location : 0)}</X><Y>{(axis == "Y" ? location : 0)}</Y><Z>{(axis == "Z" ? location : 0)}</Z></Location>" +
        $"<Direction><X>{(axis == "X" ? direction : 0)}</X><Y>{(axis == "Y" ? direction : 0)}</Y><Z>{(axis == "Z" ? direction : 0)}</Z></Direction></ClippingPlane>";

    private static (Document Host, Element Wall, Element Duct, RevitLinkInstance Link) Project()
    {
        // The wall has no IFC_GUID, so Find falls back to its compressed export id, while the duct
        // carries a fixed GlobalId. The link instance is itself a host element without IFC_GUID
        // and matches nothing.
        var host = new Document { Title = "Bolig", PathName = "/modeller/bolig.rvt" };
        var linked = new Document { Title = "Ventilation" };
        var wall = new Element(host) { Name = "Væg" };
        var duct = new Element(linked) { Name = "Kanal" };
        duct.Set(BuiltInParameter.IFC_GUID, "2VuTtRA0n0Hx5cMzgvNp$k");
        var link = new RevitLinkInstance(host) { LinkDocument = linked };
        return (host, wall, duct, link);
    }

    [Fact]
    public void LoadedIssuesFindTheirElementsInTheModelAndItsLinks()
    {
        var (host, wall, duct, link) = Project();
        var hostKey = RevitModelIdentity.FromDocument(host);
        var wallGuid = BcfData.Compress(ExportUtils.GetExportId(host, wall.Id));
        // These six planes bound the box x 1..3, y 2..4, z 0..1. The point asserted below is its
        // centre, (2, 3, 0.5).
        var box = Plane("X", 1, -1) + Plane("X", 3, 1) + Plane("Y", 2, -1) + Plane("Y", 4, 1) + Plane("Z", 0, -1) + Plane("Z", 1, 1);
        var issues = BcfData.Load(Zip("2.1",
            ("a", Component(wallGuid, hostKey, wall.Id.Value) + Component("2VuTtRA0n0Hx5cMzgvNp$k", ModelIdentity.HashLink(hostKey, link.UniqueId), duct.Id.Value),
                $"<ClippingPlanes>{box}</ClippingPlanes>"),
            ("b", Component("0000000000000000000001"), "")));

        Assert.Equal(["Emne a", "Emne b"], issues.Select(issue => issue.ToString()));
        Assert.Equal([2, 3, 0.5], issues[0].Point!);
        var found = BcfCommand.Find(host, issues[0], hostKey);
        // Host matches come before linked ones, and each linked match carries its link instance.
        Assert.Equal([(wall, null), (duct, link)], found);
        // Issue b's GlobalId matches no element in either model.
        Assert.Empty(BcfCommand.Find(host, issues[1], hostKey));
    }

    [Fact]
    public void LoadRefusesFilesItCannotTrust()
    {
        var guid = "0000000000000000000001";
        // These are refused in turn: version 3.0, a component IfcGuid that is not a GlobalId, and
        // a viewpoint reference that leaves its topic folder.
        Assert.Throws<InvalidDataException>(() => BcfData.Load(Zip("3.0", ("a", Component(guid), ""))));
        Assert.Throws<InvalidDataException>(() => BcfData.Load(Zip("2.1", ("a", Component("ikke-et-guid"), ""))));
        Assert.Throws<InvalidDataException>(() => BcfData.Load(Zip("2.1", ("a", Component(guid), ""), ("ude", Component(guid), ""))));
        var key = new string('a', 64);
        // The same GlobalId listed twice with different sources is refused as well.
        Assert.Throws<InvalidDataException>(() => BcfData.Load(Zip("2.1", ("a", Component(guid, key, 1) + Component(guid, key, 2), ""))));
    }

    [Fact]
    public void CompressGivesTheIfcGlobalId()
    {
        // A GlobalId packs 128 bits into 22 characters of a 64-symbol alphabet, and the first
        // character holds only the top 2 bits. All ones therefore gives 3 there and the last
        // symbol, $, in the other 21. The value 64 is 1·64 + 0, hence the closing 10.
        Assert.Equal("3$$$$$$$$$$$$$$$$$$$$$", BcfData.Compress(Guid.Parse("ffffffff-ffff-ffff-ffff-ffffffffffff")));
        Assert.Equal("0000000000000000000010", BcfData.Compress(Guid.Parse("00000000-0000-0000-0000-000000000040")));
    }

    [Fact]
    public void ASourceForAnotherModelOrElementKeepsTheElementOut()
    {
        var (host, wall, _, _) = Project();
        var key = RevitModelIdentity.FromDocument(host);
        var guid = BcfData.Compress(ExportUtils.GetExportId(host, wall.Id));
        BcfIssue Issue(string sourceKey, long id) => new()
        {
            Guids = [guid],
            Sources = new Dictionary<string, BcfComponentSource> { [guid] = BcfComponentSource.Parse($"xport:{sourceKey}:{id}") }
        };
        // The element counts only when both the key and the id in its source agree. A different
        // key, or the next id, excludes it even though the GlobalId matches.
        Assert.Single(BcfCommand.Find(host, Issue(key, wall.Id.Value), key));
        Assert.Empty(BcfCommand.Find(host, Issue(new string('0', 64), wall.Id.Value), key));
        Assert.Empty(BcfCommand.Find(host, Issue(key, wall.Id.Value + 1), key));
    }

    [Fact]
    public void ModelIdentityFollowsCloudCentralOrSavedPath()
    {
        // A new document with no saved, central or cloud path has no identity. A cloud model is
        // keyed by its project and model GUIDs. A workshared model is keyed by its central path,
        // not by the local copy's PathName.
        Assert.Throws<InvalidOperationException>(() => RevitModelIdentity.FromDocument(new Document()));
        Guid project = Guid.NewGuid(), model = Guid.NewGuid();
        Assert.Equal(ModelIdentity.HashCloud(project, model),
            RevitModelIdentity.FromDocument(new Document { CloudModelPath = new ModelPath("", project, model) }));
        var central = new Document { PathName = "/lokal/bolig_bruger.rvt", CentralModelPath = new ModelPath("RSN://server/bolig.rvt") };
        Assert.Equal(ModelIdentity.HashPath("RSN://server/bolig.rvt"), RevitModelIdentity.FromDocument(central));
    }

    [Fact]
    public void ReviewActionRunsOnlyInItsOwnView()
    {
        var document = new Document();
        View review = new View3D(document), other = new View3D(document);
        var ran = false;
        var action = new BcfReviewAction(document, review.Id) { Action = _ => ran = true };
        var application = new UIApplication { ActiveUIDocument = new UIDocument(document) { ActiveView = other } };
        // This first run happens while another view is active, so the delegate must not be called.
        action.Execute(application);
        Assert.False(ran);

        action.Action = _ => ran = true;
        application.ActiveUIDocument.ActiveView = review;
        action.Execute(application);
        Assert.True(ran);
    }

    [Fact]
    public void DimensionsOfAnInsulatedPipe()
    {
        var document = new Document();
        var pipe = new Pipe(document);
        // Lengths are stored in feet, so 114.3 / 304.8 ft is read back as 114.3 mm, since the
        // project units here give millimetres.
        pipe.Set(BuiltInParameter.RBS_PIPE_OUTER_DIAMETER, 114.3 / 304.8);
        pipe.Set(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM, 100 / 304.8);
        Assert.Contains("Isolering: ingen tilknyttet i Revit", BcfGeometry.Dimensions(pipe));

        new InsulationLiningBase(document, pipe.Id) { Thickness = 30 / 304.8, Name = "Rørisolering" };
        // With 30 mm of insulation on each side, the outside size is 114.3 + 2 × 30 = 174.3 mm.
        Assert.Equal("Rørets udvendige diameter: Ø114,3 mm\nNominel diameter: Ø100 mm\nIsolering: 30 mm · Rørisolering\n" +
                     "Udvendigt mål med denne isolering: Ø174,3 mm", BcfGeometry.Dimensions(pipe));
        // An element without pipe parameters gets an empty text, so Check adds no dimension line
        // for it.
        Assert.Equal("", BcfGeometry.Dimensions(new Element(document)));
    }
}
