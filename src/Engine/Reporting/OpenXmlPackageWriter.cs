/*
 * Builds Open XML packages, which are ZIP archives of named parts. Callers assemble part XML with
 * ContentTypes, Relationships and XmlEscape. They then pass the parts to Write, which stores text
 * parts as UTF-8 bytes and then any binary parts, such as images.
 */
using System.IO.Compression;
using System.Text;

namespace VelreRo.SchemaCompare.Engine.Reporting;

internal static class OpenXmlPackageWriter
{
    public static void Write(string path, IReadOnlyDictionary<string, string> parts,
        IReadOnlyDictionary<string, byte[]>? binaryParts = null)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // ZipArchiveMode.Create opens the file as a new file, so an existing file must be removed
        // first or Open would throw.
        if (File.Exists(path))
            File.Delete(path);

        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var (name, xml) in parts)
            WriteEntry(zip, name, Encoding.UTF8.GetBytes(xml));

        if (binaryParts is not null)
        {
            foreach (var (name, bytes) in binaryParts)
                WriteEntry(zip, name, bytes);
        }
    }

    /// <summary>[Content_Types].xml with the rels and xml defaults and one override per part.</summary>
    public static string ContentTypes(params (string PartName, string ContentType)[] overrides) =>
        "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>"
        + "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">"
        + "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>"
        + "<Default Extension=\"xml\" ContentType=\"application/xml\"/>"
        + string.Concat(overrides.Select(o => $"<Override PartName=\"{o.PartName}\" ContentType=\"{o.ContentType}\"/>"))
        + "</Types>";

    /// <summary>A relationships part; each relationship type is relative to the officeDocument namespace.</summary>
    public static string Relationships(params (string Type, string Target)[] relationships) =>
        "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>"
        + "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">"
        + string.Concat(relationships.Select((r, i) =>
            $"<Relationship Id=\"rId{i + 1}\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/{r.Type}\" Target=\"{r.Target}\"/>"))
        + "</Relationships>";

    private static void WriteEntry(ZipArchive zip, string name, byte[] bytes)
    {
        // Zip entry names use forward slashes, so backslashes in a part name are converted.
        // Fastest compression trades archive size for speed.
        var entry = zip.CreateEntry(name.Replace('\\', '/'), CompressionLevel.Fastest);
        using var stream = entry.Open();
        stream.Write(bytes, 0, bytes.Length);
    }

    public static string XmlEscape(string? value)
    {
        if (string.IsNullOrEmpty(value))
            return "";

        // StripIllegalXml runs first. The ampersand is replaced before the other characters so
        // that the entities added afterwards are not escaped again; for example, a<&b becomes
        // a&lt;&amp;b. Apostrophes are left as they are, which suits element text and
        // double-quoted attributes.
        return StripIllegalXml(value)
            .Replace("&", "&amp;", StringComparison.Ordinal)
            .Replace("<", "&lt;", StringComparison.Ordinal)
            .Replace(">", "&gt;", StringComparison.Ordinal)
            .Replace("\"", "&quot;", StringComparison.Ordinal);
    }

    public static string StripIllegalXml(string value)
    {
        var sb = new StringBuilder(value.Length);
        foreach (var c in value)
        {
            // Keeps tab, LF, CR and every character from space upward. Other control characters,
            // such as U+0001, are dropped because XML 1.0 does not allow them.
            if (c == '\t' || c == '\n' || c == '\r' || c >= ' ')
                sb.Append(c);
        }

        return sb.ToString();
    }
}
