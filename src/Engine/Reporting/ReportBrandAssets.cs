/*
 * Supplies the report logo as PNG bytes or as a base64 data URI. It reads the embedded resource
 * first and then falls back to files near the assembly. A null result means no logo was found.
 */
using System.Reflection;

namespace VelreRo.SchemaCompare.Engine.Reporting;

internal static class ReportBrandAssets
{
    public const string LogoResource = "VelreRo.SchemaCompare.Engine.Assets.app_logo.png";

    public static byte[]? LoadLogoPng()
    {
        try
        {
            var asm = typeof(ReportBrandAssets).Assembly;
            using var stream = asm.GetManifestResourceStream(LogoResource);
            if (stream is null)
                return TryDiskFallback();

            using var ms = new MemoryStream();
            stream.CopyTo(ms);
            return ms.ToArray();
        }
        catch
        {
            // Any failure while reading the resource falls back to disk instead of propagating.
            return TryDiskFallback();
        }
    }

    public static string? LogoDataUri()
    {
        var bytes = LoadLogoPng();
        return bytes is null ? null : "data:image/png;base64," + Convert.ToBase64String(bytes);
    }

    private static byte[]? TryDiskFallback()
    {
        try
        {
            var dir = Path.GetDirectoryName(typeof(ReportBrandAssets).Assembly.Location);
            // Checks an Assets folder beside the assembly, then one reached four levels up. If no
            // assembly directory is known, both paths resolve against the current directory.
            var candidates = new[]
            {
                Path.Combine(dir ?? "", "Assets", "app_logo.png"),
                Path.GetFullPath(Path.Combine(dir ?? "", "..", "..", "..", "..", "VelreRo.SchemaCompare", "Assets", "app_logo.png"))
            };

            foreach (var path in candidates)
            {
                if (File.Exists(path))
                    return File.ReadAllBytes(path);
            }
        }
        catch
        {
            // best-effort fallback
        }

        // Null means no candidate existed or reading one failed, so callers must handle a report
        // without a logo.
        return null;
    }
}
