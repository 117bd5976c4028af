/*
 * Filesystem helpers for the export. They require an absolute, existing export folder on a fixed
 * drive with no reparse point anywhere on its path, and turn model titles into safe file-name
 * parts. They check an exported IFC2x3 file's header and footer before hashing it, and write a
 * failure log into the staging folder while swallowing their own errors.
 */
namespace TalreVio.Revit;

internal static class LocalFiles
{
    public static void RequireConfiguredFolder(string folder)
    {
        if (!Path.IsPathFullyQualified(folder))
            throw new IOException("IFC-eksportmappen skal have en absolut lokal sti.");

        if (!Directory.Exists(folder))
            throw new DirectoryNotFoundException("Den lokale eksportmappe mangler eller er utilgængelig: " + folder);

        RequireNoRedirects(folder);

        var drive = new DriveInfo(Path.GetPathRoot(folder)!);
        if (drive.DriveType != DriveType.Fixed)
            throw new IOException("IFC-eksportmappen skal ligge på en lokal, fast disk.");
    }

    public static void RequireNoRedirects(string path)
    {
        // Walks from the full path up to the drive root. Directories that do not exist yet are
        // skipped, so a path still to be created can be checked.
        for (var current = new DirectoryInfo(Path.GetFullPath(path)); current is not null; current = current.Parent)
        {
            if (current.Exists && current.Attributes.HasFlag(FileAttributes.ReparsePoint))
                throw new IOException(
                    "Den lokale eksportsti må ikke være omdirigeret via et link eller en cloudmappe: " +
                    current.FullName);
        }
    }

    public static string SafeName(string modelName)
    {
        // Each run of characters other than letters, digits, '.', '_' and '-' becomes one '_'. The
        // result is cut to 70 characters before the "model-" prefix is added, so names have at
        // most 76 characters. An empty result falls back to "Revit-model".
        var result = System.Text.RegularExpressions.Regex.Replace(modelName, @"[^\p{L}\p{N}._-]+", "_").Trim('.', '_');
        if (result.Length > 70) result = result[..70].TrimEnd('.', '_');
        return string.IsNullOrWhiteSpace(result) ? "Revit-model" : "model-" + result;
    }

    public static string ValidateAndHash(string filename)
    {
        using var input = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (input.Length < 128) throw new InvalidDataException("Den eksporterede IFC-fil er tom eller ufuldstændig.");

        // Reads up to the first 64 KiB, which must contain the ISO-10303-21 marker and a
        // FILE_SCHEMA entry naming only IFC2X3.
        var prefix = new byte[Math.Min(input.Length, 65536)];
        input.ReadExactly(prefix);
        var header = System.Text.Encoding.ASCII.GetString(prefix);
        if (!header.Contains("ISO-10303-21;", StringComparison.OrdinalIgnoreCase) ||
            !System.Text.RegularExpressions.Regex.IsMatch(header, @"FILE_SCHEMA\s*\(\s*\(\s*'IFC2X3'\s*\)\s*\)",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase))
            throw new InvalidDataException("Eksporten har ikke den aftalte IFC2X3-filstruktur.");

        // Reads up to the last 4 KiB, which for a small file is the whole file. After trailing
        // whitespace is trimmed, it must end with the END-ISO-10303-21 terminator.
        var suffixSize = (int)Math.Min(input.Length, 4096);
        input.Seek(-suffixSize, SeekOrigin.End);
        var suffixBytes = new byte[suffixSize];
        input.ReadExactly(suffixBytes);
        var suffix = System.Text.Encoding.ASCII.GetString(suffixBytes).TrimEnd();
        if (!suffix.EndsWith("END-ISO-10303-21;", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("IFC-filen mangler sin afslutning og kan ikke afleveres som færdig eksport.");

        // Rewinds so the hash covers the whole file. The result is 64 lowercase hex characters.
        input.Position = 0;
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(input)).ToLowerInvariant();
    }

    public static string? TryWriteFailure(string? stage, Exception exception)
    {
        // Any failure while writing returns null, so logging never hides the original exception.
        if (stage is null || !Directory.Exists(stage)) return null;
        try
        {
            var path = Path.Combine(stage, "error-" + Guid.NewGuid().ToString("N") + ".txt");
            using var output = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.Read);
            using var writer = new StreamWriter(output, new System.Text.UTF8Encoding(false));
            writer.WriteLine(DateTime.UtcNow.ToString("O", System.Globalization.CultureInfo.InvariantCulture));
            writer.WriteLine(exception);
            return path;
        }
        catch { return null; }
    }
}
