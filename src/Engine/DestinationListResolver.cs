/*
 * Reads a file of destination database names and returns them as a list whose parser is picked by
 * file extension: line-per-name text, JSON (array, object with a known key, or single string), or
 * a small subset of YAML. Each branch fills one shared entries list. A final pass then removes
 * case-insensitive duplicates, keeping first-seen order. Any missing, empty, unparseable or
 * nameless file ends in an exception rather than an empty result.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace VelreRo.SchemaCompare.Engine;

/// <summary>
/// Loads destination DB names from a text, JSON or simple YAML list file.
/// </summary>
public static class DestinationListResolver
{
    public static IReadOnlyList<string> Resolve(string path)
    {
        // Checked before reading so a missing path gives a message naming the file instead of the
        // raw read error.
        if (!File.Exists(path))
            throw new FileNotFoundException($"Target database list file not found: {path}");

        var raw = File.ReadAllText(path);
        if (string.IsNullOrWhiteSpace(raw))
            throw new InvalidOperationException($"Target database list file is empty: {path}");

        // Lowercased so ".TXT" or ".Yaml" reach the same case labels.
        var extension = Path.GetExtension(path).ToLowerInvariant();
        var entries = new List<string>();

        switch (extension)
        {
            case ".txt":
            {
                // One DB per line; ignore empty lines and # comments.
                foreach (var line in Regex.Split(raw, @"\r?\n"))
                {
                    var trimmed = line.Trim();
                    if (trimmed.Length == 0 || trimmed.StartsWith('#')) continue;
                    // Strip leading list markers if someone pasted YAML-ish text.
                    var m = Regex.Match(trimmed, @"^\-\s+(.+)$");
                    // A pasted line "- Db1" is kept as "Db1"; a lone "-" fails the match (it needs
                    // whitespace and text after the dash) and is kept as "-".
                    if (m.Success) trimmed = m.Groups[1].Value.Trim();
                    if (trimmed.Length > 0) entries.Add(trimmed);
                }
                break;
            }

            case ".json":
            {
                using var doc = JsonDocument.Parse(raw);
                var root     = doc.RootElement;
                if (root.ValueKind == JsonValueKind.Array)
                {
                    foreach (var el in root.EnumerateArray())
                    {
                        // In a root array, numbers, objects and nulls are skipped silently rather
                        // than rejected.
                        if (el.ValueKind != JsonValueKind.String) continue;
                        var name = el.GetString()?.Trim();
                        if (!string.IsNullOrEmpty(name)) entries.Add(name);
                    }
                }
                else if (root.ValueKind == JsonValueKind.Object)
                {
                    // Keys are tried in this order and only the first one present is read, so a
                    // file holding both DestinationDatabases and Databases uses only
                    // DestinationDatabases.
                    var propCandidates = new[] { "DestinationDatabases", "TargetDatabases", "Databases" };
                    var found = false;
                    foreach (var key in propCandidates)
                    {
                        if (!root.TryGetProperty(key, out var arr)) continue;
                        // If the first present key is not an array, the loop stops with found
                        // still false, so the exception below is thrown without trying later keys.
                        if (arr.ValueKind != JsonValueKind.Array) break;
                        foreach (var el in arr.EnumerateArray())
                        {
                            // Unlike the root-array branch there is no kind check here;
                            // JsonElement.GetString returns null for a JSON null, which is
                            // skipped, but throws for numbers or objects.
                            var name = el.GetString()?.Trim();
                            if (!string.IsNullOrEmpty(name)) entries.Add(name);
                        }
                        found = true;
                        break;
                    }
                    if (!found)
                        throw new InvalidOperationException(
                            $"JSON list file must be a string array or contain DestinationDatabases / TargetDatabases / Databases. File: {path}");
                }
                else if (root.ValueKind == JsonValueKind.String)
                {
                    // A root that is a single string gives at most one name; a blank string adds
                    // nothing and is caught by the final empty check.
                    var single = root.GetString()?.Trim();
                    if (!string.IsNullOrEmpty(single)) entries.Add(single);
                }
                else
                {
                    throw new InvalidOperationException(
                        $"JSON list file must be a string array or contain DestinationDatabases / TargetDatabases / Databases. File: {path}");
                }
                break;
            }

            case ".yml":
            case ".yaml":
            {
                // Minimal YAML: supports
                //   DestinationDatabases:
                //     - Name1
                //     - Name2
                // or a root sequence:
                //   - Name1
                //   - Name2
                // Inline flow lists [A,B] on the key line also handled.
                var lines           = Regex.Split(raw, @"\r?\n");
                // inDbBlock says whether dash lines are currently collected; sawDbKey records that
                // a known key appeared anywhere earlier.
                var inDbBlock       = false;
                var sawDbKey        = false;
                foreach (var line in lines)
                {
                    // strip inline comments (not inside quotes — acceptable for list files)
                    var noComment = Regex.Replace(line, @"#.*$", "");
                    var trimmed   = noComment.TrimEnd();
                    if (string.IsNullOrWhiteSpace(trimmed)) continue;

                    // Only TrimEnd was applied, so the key must start at column zero; an indented
                    // "  Databases:" is not treated as a key.
                    var keyMatch = Regex.Match(trimmed, @"^(DestinationDatabases|TargetDatabases|Databases)\s*:\s*(.*)$");
                    if (keyMatch.Success)
                    {
                        sawDbKey  = true;
                        inDbBlock = true;
                        var inline = keyMatch.Groups[2].Value.Trim();
                        var flow   = Regex.Match(inline, @"^\[(.*)\]$");
                        if (flow.Success)
                        {
                            foreach (var item in flow.Groups[1].Value.Split(','))
                            {
                                // "Databases: [A, 'B']" yields A and B; quotes are trimmed only
                                // from the ends of each item.
                                var name = item.Trim().Trim('\'', '"');
                                if (!string.IsNullOrEmpty(name)) entries.Add(name);
                            }
                            // After an inline list, later dash lines are ignored, because sawDbKey
                            // stays true and blocks the root-sequence rule.
                            inDbBlock = false;
                        }
                        continue;
                    }

                    var dash = Regex.Match(trimmed, @"^\s*\-\s+(.+)$");
                    if (dash.Success)
                    {
                        // Until any known key has been seen, every dash line counts as a name.
                        if (!sawDbKey) inDbBlock = true; // root-level sequence
                        if (inDbBlock)
                        {
                            var name = dash.Groups[1].Value.Trim().Trim('\'', '"');
                            if (!string.IsNullOrEmpty(name)) entries.Add(name);
                        }
                        continue;
                    }

                    // New top-level key ends the destination sequence.
                    if (inDbBlock && Regex.IsMatch(trimmed, @"^\S"))
                        inDbBlock = false;
                }

                // This YAML-specific message is raised before dedupe; the text and JSON branches
                // rely on the general check further down.
                if (entries.Count == 0)
                    throw new InvalidOperationException(
                        $"YAML list file had no database names. Expected DestinationDatabases / TargetDatabases / Databases or a sequence of '- Name'. File: {path}");
                break;
            }

            default:
                throw new InvalidOperationException(
                    $"Unsupported list file extension '{extension}'. Use .txt, .json, .yml, or .yaml. File: {path}");
        }

        // Dedupe case-insensitively while preserving order.
        var seen   = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var unique = new List<string>();
        foreach (var e in entries)
        {
            if (seen.Add(e)) unique.Add(e);
        }

        // Reached when a text file holds only comments or blank lines, or when JSON yields no
        // usable strings.
        if (unique.Count == 0)
            throw new InvalidOperationException($"No destination database names found in: {path}");

        return unique;
    }
}
