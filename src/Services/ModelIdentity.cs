/*
 * Produces stable identifiers for Revit models as lowercase hex SHA-256 hashes, so one model
 * always gives the same key. The input is a normalized Revit Server path, a normalized local file
 * path, cloud project and model GUIDs, or a host key joined with a unique id. It also cleans
 * titles for display and draws a frozen 32x32 ribbon icon in one of two variants.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace TalreVio.Revit;

internal static class ModelIdentity
{
    /// <summary>
    /// The host key and unique id are joined with '|' before hashing, so a change in either part
    /// gives a different hash.
    /// </summary>
    public static string HashLink(string hostKey, string uniqueId) =>
        Hash(hostKey + "|" + uniqueId);

    public static string DisplayName(string? title)
    {
        // Control characters, including newlines and DEL, become spaces before trimming, so a
        // title with a line break stays on one line.
        var name = Regex.Replace(title ?? "", @"[\x00-\x1f\x7f]", " ").Trim();
        if (name.Length > 120)
        {
            // If index 119 is a high surrogate, the cut is made at 119 so a surrogate pair is
            // never split.
            var cut = char.IsHighSurrogate(name[119]) ? 119 : 120;
            name = name[..cut].TrimEnd();
        }
        // A null title, an empty one, or one made only of control characters falls back to
        // "Revit-model".
        return name.Length == 0 ? "Revit-model" : name;
    }

    public static string HashPath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) throw new InvalidDataException("Revit-modellen har ingen gemt sti.");
        string canonical;
        if (path.StartsWith("RSN://", StringComparison.OrdinalIgnoreCase))
        {
            canonical = "revit-server:" + path.Replace('\\', '/').TrimEnd('/').ToUpperInvariant();
        }
        else
        {
            if (!Path.IsPathFullyQualified(path)) throw new InvalidDataException("Revit-modellen har ikke en fuld filsti.");
            // GetFullPath resolves "." and ".." segments, and uppercasing makes paths that differ
            // only in case hash the same.
            canonical = "file:" + Path.GetFullPath(path).TrimEnd('\\', '/').ToUpperInvariant();
        }
        return Hash(canonical);
    }

    public static string HashCloud(Guid project, Guid model)
    {
        // Empty GUIDs are rejected; the "N" format writes 32 hex digits without hyphens.
        if (project == Guid.Empty || model == Guid.Empty)
            throw new InvalidDataException("Cloudmodellens identitet mangler.");
        return Hash("revit-cloud:" + project.ToString("N") + ":" + model.ToString("N"));
    }

    private static string Hash(string identity) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(identity))).ToLowerInvariant();
}

public static class RibbonIcons
{
    public static System.Windows.Media.DrawingImage Create(bool incoming)
    {
        var brush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(23, 39, 57));
        var accent = new System.Windows.Media.SolidColorBrush(incoming
            ? System.Windows.Media.Color.FromRgb(226, 75, 64)
            : System.Windows.Media.Color.FromRgb(0x24, 0x84, 0xe8));
        var group = new System.Windows.Media.DrawingGroup();
        using (var context = group.Open())
        {
            // The transparent rectangle sets the drawing bounds to the full 32x32 rather than the
            // extent of the geometry.
            context.DrawRectangle(System.Windows.Media.Brushes.Transparent, null, new System.Windows.Rect(0, 0, 32, 32));
            context.DrawGeometry(brush, null, System.Windows.Media.Geometry.Parse(
                "M2,4 L8,4 14,12 20,4 26,4 17,16 26,28 20,28 14,20 8,28 2,28 11,16 Z"));
            // The incoming arrow's tip sits at x=14 and points left, and the outgoing arrow's tip
            // sits at x=31 and points right.
            var arrow = System.Windows.Media.Geometry.Parse(incoming
                ? "M14,16 L22,9 22,13 31,13 31,19 22,19 22,23 Z"
                : "M31,16 L23,9 23,13 14,13 14,19 23,19 23,23 Z");
            context.DrawGeometry(accent, new System.Windows.Media.Pen(System.Windows.Media.Brushes.White, 1),
                arrow);
        }
        // Freezing the group and the image makes them unmodifiable, so one image can be shared
        // across threads.
        group.Freeze();
        var image = new System.Windows.Media.DrawingImage(group);
        image.Freeze();
        return image;
    }
}
