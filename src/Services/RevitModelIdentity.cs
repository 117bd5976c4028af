/*
 * Picks the location that identifies a Revit document and hands it to ModelIdentity. Cloud models
 * use their GUIDs, workshared models use their central model path, and other models use their
 * saved file path.
 */
using Autodesk.Revit.DB;

namespace TalreVio.Revit;

internal static class RevitModelIdentity
{
    public static string FromDocument(Document document)
    {
        if (document.IsModelInCloud)
        {
            using var cloud = document.GetCloudModelPath();
            return ModelIdentity.HashCloud(cloud.GetProjectGUID(), cloud.GetModelGUID());
        }

        // This check comes after the cloud branch, so cloud models never need PathName.
        if (string.IsNullOrWhiteSpace(document.PathName))
            throw new InvalidOperationException(
                "Gem Revit-modellen først, så dens identitet kan kontrolleres. RVT-filen gemmes ikke automatisk.");

        if (document.IsWorkshared)
        {
            // The central path is preferred so that every local copy of a workshared model gets
            // the same hash; if it is null or blank, PathName is used instead.
            using var path = document.GetWorksharingCentralModelPath();
            if (path is not null)
            {
                var visible = ModelPathUtils.ConvertModelPathToUserVisiblePath(path);
                if (!string.IsNullOrWhiteSpace(visible))
                    return ModelIdentity.HashPath(visible);
            }
        }

        return ModelIdentity.HashPath(document.PathName);
    }
}
