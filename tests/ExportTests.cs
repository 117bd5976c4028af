/*
 * Checks the local file helpers in LocalFiles and the button availability rule, with each file
 * test working in its own temp folder. The cases cover hashing only complete IFC2X3 files, turning
 * model titles into file names, refusing relative, missing or link-redirected folders, writing a
 * failure log, and enabling the buttons only in a project.
 */
using System.Security.Cryptography;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.IFC;
using Autodesk.Revit.UI;

namespace TalreVio.Revit.Tests;

public class ExportTests
{
    private static string Folder() => Directory.CreateTempSubdirectory("xport-").FullName;

    [Fact]
    public void ValidateAndHashGivesTheHashOfACompleteIfc2x3FileAndRefusesOthers()
    {
        var folder = Folder();
        var document = new Document { Title = "Bolig" };
        new Element(document) { Name = "Væg" };
        Assert.True(document.Export(folder, "bolig.ifc", new IFCExportOptions()));
        var path = Path.Combine(folder, "bolig.ifc");
        Assert.Equal(Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path))).ToLowerInvariant(), LocalFiles.ValidateAndHash(path));

        // Each of three broken variants is refused: a header and footer with nothing between them,
        // the IFC4 schema instead of IFC2X3, and a file missing its end marker.
        var text = File.ReadAllText(path);
        foreach (var broken in new[] { "ISO-10303-21;\nEND-ISO-10303-21;", text.Replace("'IFC2X3'", "'IFC4'"), text.Replace("END-ISO-10303-21;", "") })
        {
            File.WriteAllText(path, broken);
            Assert.Throws<InvalidDataException>(() => LocalFiles.ValidateAndHash(path));
        }
    }

    [Fact]
    public void SafeNameKeepsLettersAndDigitsOnly()
    {
        // Runs of other characters become one underscore: the space, the slash and the
        // colon-plus-space each turn into a single _. model- is prefixed, and a title with nothing
        // usable falls back to Revit-model. Long names are cut to 70 characters after the prefix,
        // with non-ASCII letters kept.
        Assert.Equal("model-Bolig_A_B_plan", LocalFiles.SafeName("Bolig A/B: plan"));
        Assert.Equal("Revit-model", LocalFiles.SafeName("..//.."));
        Assert.Equal("model-" + new string('Æ', 70), LocalFiles.SafeName(new string('Æ', 90)));
    }

    [Fact]
    public void FoldersMustBeLocalAbsoluteAndWithoutLinks()
    {
        Assert.Throws<IOException>(() => LocalFiles.RequireConfiguredFolder("relativ/mappe"));
        Assert.Throws<DirectoryNotFoundException>(() => LocalFiles.RequireConfiguredFolder(Path.Combine(Folder(), "mangler")));

        var folder = Folder();
        var link = Path.Combine(folder, "link");
        Directory.CreateSymbolicLink(link, Directory.CreateDirectory(Path.Combine(folder, "mål")).FullName);
        // A path through a symbolic link is refused even though its target exists. The same target
        // reached through real folders passes, even before eksport exists.
        Assert.Throws<IOException>(() => LocalFiles.RequireNoRedirects(Path.Combine(link, "eksport")));
        LocalFiles.RequireNoRedirects(Path.Combine(folder, "mål", "eksport"));
    }

    [Fact]
    public void TryWriteFailureWritesTheExceptionIntoTheStagingFolder()
    {
        var stage = Folder();
        var log = LocalFiles.TryWriteFailure(stage, new IOException("Disken er fuld"));
        Assert.Equal(stage, Path.GetDirectoryName(log));
        Assert.Contains("Disken er fuld", File.ReadAllText(log!));
        Assert.Null(LocalFiles.TryWriteFailure(null, new IOException()));
    }

    [Fact]
    public void ButtonsAreAvailableOnlyInAProject()
    {
        var availability = new ExportAvailability();
        var application = new UIApplication();
        Assert.False(availability.IsCommandAvailable(application, new CategorySet()));
        application.ActiveUIDocument = new UIDocument(new Document { IsFamilyDocument = true });
        Assert.False(availability.IsCommandAvailable(application, new CategorySet()));
        application.ActiveUIDocument = new UIDocument(new Document());
        Assert.True(availability.IsCommandAvailable(application, new CategorySet()));
    }
}
