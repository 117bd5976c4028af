/*
 * Runs a Revit command that exports the open project and every loaded link as separate IFC2x3
 * files into a new folder under a local folder the user picks. All output goes first into a hidden
 * staging folder. Each file is checked and hashed, and a JSON manifest is written. Only then is
 * the staging folder renamed to its final timestamped name, so a folder with the final name holds
 * a completed export. The host model is exported inside a transaction that must end rolled back.
 * One options object is reused for every link after link-specific entries are added. On failure
 * the staging folder stays in place with an error log.
 */
using System.Globalization;
using System.Text.Json;
using Autodesk.Revit.Attributes;
using Microsoft.Win32;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.IFC;
using Autodesk.Revit.UI;
using Revit.IFC.Export.Utility;
using IOPath = System.IO.Path;

namespace TalreVio.Revit;

[Transaction(TransactionMode.Manual)]
public sealed class ExportCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        var document = commandData.Application.ActiveUIDocument?.Document;
        // Rejects a missing active document, a document that is no longer valid, and family
        // documents, because only a project can be exported.
        if (document is null || !document.IsValidObject || document.IsFamilyDocument)
        {
            TaskDialog.Show("X-PORT", "Åbn et Revit-projekt, og tryk på knappen igen.");
            return Result.Cancelled;
        }
        // IsModifiable means a transaction is already open. ExportWithoutModelChanges must start
        // its own transaction, which cannot happen during an open edit or on a read-only document.
        if (document.IsReadOnly || document.IsModifiable)
        {
            TaskDialog.Show("X-PORT", "Afslut den igangværende redigering før eksport.");
            return Result.Cancelled;
        }

        // Stays non-null only while a staging folder may exist and has not been delivered. The
        // catch block uses it to point at leftover files and to write the error log there.
        string? stage = null;
        try
        {
            var dialog = new OpenFolderDialog
            {
                Title = "X-PORT · Vælg mappe til IFC-eksport",
                Multiselect = false
            };
            if (dialog.ShowDialog() != true) return Result.Cancelled;
            // Checks that the path is absolute, exists, has no reparse point on its path and is on
            // a fixed drive.
            LocalFiles.RequireConfiguredFolder(dialog.FolderName);

            // The "N" format gives 32 hex characters. The full value names the staging folder, and
            // its first 8 characters end the final folder name, so runs in the same folder do not
            // collide.
            var operation = Guid.NewGuid().ToString("N");
            var stamp = DateTime.UtcNow.ToString("yyyyMMdd'T'HHmmssfff'Z'", CultureInfo.InvariantCulture);
            var final = IOPath.Combine(dialog.FolderName, "X-PORT-" + LocalFiles.SafeName(document.Title) + "-" + stamp + "-" +
                                                      operation[..8]);
            stage = IOPath.Combine(dialog.FolderName, ".talrevio-staging-" + operation);
            // Checked before creation; parts of the path that do not exist yet are skipped by the
            // walk.
            LocalFiles.RequireNoRedirects(stage);
            Directory.CreateDirectory(stage);
            // Creating, writing and flushing a one-byte file proves the folder accepts writes
            // before the long export starts.
            var marker = IOPath.Combine(stage, ".write-probe");
            using (var probe = new FileStream(marker, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                probe.WriteByte(1);
                probe.Flush(true);
            }

            File.Delete(marker);

            // Sorting by element id gives a stable order for the export, the manifest and the file
            // names.
            var links = new FilteredElementCollector(document)
                .OfClass(typeof(RevitLinkInstance))
                .Cast<RevitLinkInstance>()
                .OrderBy(link => link.Id.Value)
                .ToList();
            // All loaded links are checked before anything is exported, so a scaled link stops the
            // run early. The transform must be conformal and its determinant within 1e-8 of ±1, so
            // mirroring passes but scaling does not.
            foreach (var link in links.Where(link => link.GetLinkDocument() is not null))
            {
                var linkTransform = link.GetTransform();
                if (!linkTransform.IsConformal || Math.Abs(Math.Abs(linkTransform.Determinant) - 1) > 0.00000001)
                    throw new InvalidOperationException(
                        "Linket kan ikke eksporteres med sin aktuelle skalering: " + link.Name);
            }

            // For example, a title "Hus 3/Plan" gives "model-Hus_3_Plan.ifc".
            var hostName = LocalFiles.SafeName(document.Title) + ".ifc";
            using var options = CreateOptions();
            ExportWithoutModelChanges(document, stage, hostName, options);
            var manifestItems = new List<(string Filename, string Model)> { (hostName, document.Title) };
            foreach (var link in links)
            {
                var linkedDocument = link.GetLinkDocument();
                if (linkedDocument is null) continue;

                // The link's element id keeps two instances of the same linked model from sharing
                // a file name.
                var linkFilename =
                    LocalFiles.SafeName(linkedDocument.Title) + "--link-" + link.Id.Value + ".ifc";
                var transform = link.GetTransform();
                // Multiplies the origin by the size of one internal unit in the linked model's
                // length unit. With millimetres that factor is 304.8, so an origin of 10 becomes
                // 3048.
                transform.Origin *= UnitUtils.ConvertFromInternalUnits(1.0,
                    linkedDocument.GetUnits().GetFormatOptions(SpecTypeId.Length).GetUnitTypeId());

                // The host document is set only for this link's export and restored in the finally
                // block, even when the export throws.
                var previousHost = ExportOptionsCache.HostDocument;
                ExportOptionsCache.HostDocument = document;
                options.AddOption("ExportingLinks", "ExportAsSeparate");
                options.AddOption("NumberOfExportedLinkInstances", "1");
                options.AddOption("ExportLinkId", link.Id.Value.ToString(CultureInfo.InvariantCulture));
                // The placement is passed as text: origin, BasisX, BasisY and BasisZ joined by
                // semicolons, with a trailing semicolon.
                options.AddOption("ExportLinkInstanceTransform",
                    string.Join(';', transform.Origin.ToString(), transform.BasisX.ToString(), transform.BasisY.ToString(),
                        transform.BasisZ.ToString()) + ";");
                try
                {
                    // The scope is disposed before the finally block restores the previous host
                    // document.
                    using var linkScope = new IFCLinkDocumentExportScope(linkedDocument);
                    if (!linkedDocument.Export(stage, linkFilename, options))
                        throw new IOException("Eksporten af linket blev afbrudt: " + linkedDocument.Title);
                }
                finally
                {
                    ExportOptionsCache.HostDocument = previousHost;
                }

                manifestItems.Add((linkFilename, linkedDocument.Title));
            }

            // ValidateAndHash throws on any malformed file, so a bad export aborts before the
            // manifest is written.
            var files = manifestItems
                .Select(item => new
                {
                    filename = item.Filename,
                    model = item.Model,
                    sha256 = LocalFiles.ValidateAndHash(IOPath.Combine(stage, item.Filename))
                })
                .ToArray();
            // Unloaded links are listed by name so the manifest shows what was left out.
            var manifest = JsonSerializer.SerializeToUtf8Bytes(new
            {
                profile = "X-PORT IFC export",
                version = 1,
                schema = "IFC2x3CV2",
                exportedUtc = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture),
                files,
                unloadedLinks = links.Where(link => link.GetLinkDocument() is null).Select(link => link.Name).ToArray()
            }, new JsonSerializerOptions { WriteIndented = true });
            // CreateNew fails if the manifest already exists. Flush(true) pushes it to disk before
            // the folder is renamed.
            using (var output = new FileStream(IOPath.Combine(stage, "export.json"), FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                output.Write(manifest);
                output.Flush(true);
            }
            LocalFiles.RequireNoRedirects(final);
            // Directory.Move fails if the final folder already exists; it is checked for redirects
            // just before.
            Directory.Move(stage, final);
            // From here the files have been delivered, so a later failure must not be reported as
            // leftover staging files.
            stage = null;

            new TaskDialog("X-PORT")
            {
                MainInstruction = $"{files.Length} IFC-fil(er) er klar",
                MainContent = $"Filerne er gemt i:\n{final}\n\n" +
                              "Åbn x-port.dk, vælg dit projekt og tilføj IFC-filerne via Filer. Hver fil kan bruges som en separat fagmodel.\n\n" +
                              "Der er ikke sendt filer til internettet." +
                              (links.Any(link => link.GetLinkDocument() is null)
                                  ? "\nIkke-indlæste links er udeladt; indlæs dem i Manage Links, hvis de skal med."
                                  : ""),
                CommonButtons = TaskDialogCommonButtons.Close
            }.Show();
            return Result.Succeeded;
        }
        catch (Exception exception)
        {
            // Returns null when there is no staging folder or the log cannot be written.
            var failureLog = LocalFiles.TryWriteFailure(stage, exception);
            TaskDialog.Show("X-PORT · Eksport afbrudt",
                exception.Message + (stage is null ? "" : "\n\nEksporten er ikke afleveret som færdig. Midlertidige filer er bevaret i:\n" + stage) +
                (failureLog is null ? "" : "\nFejllog: " + failureLog));
            return Result.Cancelled;
        }
    }

    /// <summary>
    /// Creates IFC2x3 CV2 options with no view filter, base quantities and property sets on, and
    /// links turned off for the host export. The caller disposes the object.
    /// </summary>
    private static IFCExportOptions CreateOptions()
    {
        var options = new IFCExportOptions
        {
            FileVersion = IFCVersion.IFC2x3CV2,
            FilterViewId = ElementId.InvalidElementId,
            ExportBaseQuantities = true,
            WallAndColumnSplitting = false,
            SpaceBoundaryLevel = 0
        };
        options.AddOption("ConfigName", "X-PORT – IFC2x3CV2");
        options.AddOption("IFCFileType", "Ifc");
        options.AddOption("VisibleElementsOfCurrentView", "false");
        options.AddOption("UseActiveViewGeometry", "false");
        options.AddOption("ExportLinkedFiles", "DontExport");
        options.AddOption("ExportingLinks", "DontExport");
        options.AddOption("ExportInternalRevitPropertySets", "true");
        options.AddOption("ExportIFCCommonPropertySets", "true");
        options.AddOption("ExportBaseQuantities", "true");
        options.AddOption("Export2DElements", "false");
        options.AddOption("ExportPartsAsBuildingElements", "false");
        options.AddOption("ExportBoundingBox", "false");
        options.AddOption("IncludeSteelElements", "true");
        options.AddOption("AllowGUIDParameterOverride", "true");
        options.AddOption("StoreIFCGUID", "false");
        return options;
    }

    /// <summary>
    /// Exports the host inside a transaction that is always rolled back, so any model changes made
    /// during the export are discarded. It throws unless Revit confirms the rollback.
    /// </summary>
    private static void ExportWithoutModelChanges(
        Document document, string folder, string filename, IFCExportOptions options)
    {
        using var transaction = new Transaction(document, "Lokal IFC-eksport (tilbagerulles)");
        if (transaction.Start() != TransactionStatus.Started)
            throw new InvalidOperationException("Revit kunne ikke starte IFC-eksporten.");

        try
        {
            // The template flags are forced on for the export and restored in the inner finally
            // block, before the rollback runs.
            var template = IFCParameterTemplate.GetOrCreateInSessionTemplate(document);
            var priorBase = template.ExportIFCBaseQuantities;
            var priorCommon = template.ExportIFCCommonPropertySets;
            var priorParameters = template.ExportRevitElementParameters;
            try
            {
                template.ExportIFCBaseQuantities = true;
                template.ExportIFCCommonPropertySets = true;
                template.ExportRevitElementParameters = true;
                if (!document.Export(folder, filename, options))
                    throw new IOException("Revit meldte, at IFC-eksporten ikke blev gennemført.");
            }
            finally
            {
                template.ExportIFCBaseQuantities = priorBase;
                template.ExportIFCCommonPropertySets = priorCommon;
                template.ExportRevitElementParameters = priorParameters;
            }
        }
        finally
        {
            // Rolls back only while the transaction is still open. A rollback that does not report
            // RolledBack throws and replaces any earlier exception.
            if (transaction.GetStatus() == TransactionStatus.Started &&
                transaction.RollBack() != TransactionStatus.RolledBack)
                throw new InvalidOperationException(
                    "Revit kunne ikke bekræfte, at eksporttransaktionen blev rullet tilbage. IFC-filen er ikke afleveret som færdig eksport.");
        }
        // A second check that the transaction really ended rolled back, for example if it had
        // already left the Started state before the finally block.
        if (transaction.GetStatus() != TransactionStatus.RolledBack)
            throw new InvalidOperationException("Eksporttransaktionen blev ikke afsluttet med en bekræftet tilbagerulning.");
    }
}
