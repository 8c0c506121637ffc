/*
 * Builds diff views of two texts. Split breaks each text into lines, optionally through the SQL
 * normalizer. BuildOps walks an LCS table to emit an ordered list of Equal, Delete and Insert
 * lines with 1-based positions. That list is grouped into context hunks for Compare, or paired row
 * by row in BuildSplit, which calls CompareCharacters on each paired line. CompareCharacters
 * reuses BuildOps on one-character strings and turns the result into offsets with CollapseSpans.
 * ToUnified only formats hunks from Compare, and no method keeps shared state.
 */
using System.Text;

namespace VelreRo.SchemaCompare.Services;

/// <summary>
/// Line- and character-level text diffing for the review viewers (SSMS / Beyond-Compare style): an LCS
/// line diff grouped into hunks (<see cref="Compare"/>), inline character spans (<see cref="CompareCharacters"/>),
/// an aligned side-by-side document (<see cref="BuildSplit"/>), and a unified export (<see cref="ToUnified"/>).
/// </summary>
public static class TextDiff
{
    /// <summary>Compares two texts line by line, returning equal-context-grouped hunks.</summary>
    public static IReadOnlyList<DiffHunk> Compare(string source, string target, bool ignoreWhitespace = false)
    {
        var a = Split(source, ignoreWhitespace);
        var b = Split(target, ignoreWhitespace);
        // Identical line arrays return before the quadratic LCS table is allocated; ToUnified
        // prints an empty hunk list as "@@ identical @@".
        if (a.Length == b.Length && a.Zip(b).All(p => p.First == p.Second))
            return Array.Empty<DiffHunk>();

        return GroupHunks(BuildOps(a, b), context: 3);
    }

    /// <summary>Character-level diff of a changed line pair for fine inline highlighting.</summary>
    public static (IReadOnlyList<DiffSpan> Left, IReadOnlyList<DiffSpan> Right) CompareCharacters(
        string? left, string? right)
    {
        // Null is treated as empty, so a line that exists on one side only still gets spans: left
        // null and right "ab" give no left spans and one right Insert span with Start 0 and Length
        // 2.
        var l = left ?? "";
        var r = right ?? "";
        if (l == r)
            return (Array.Empty<DiffSpan>(), Array.Empty<DiffSpan>());

        // Bail out on very long lines: quadratic char diff would stall the UI. The whole line shows
        // as one replaced span instead.
        if (l.Length > 8_000 || r.Length > 8_000)
            return (new[] { new DiffSpan { Start = 0, Length = l.Length, Operation = DiffOperation.Delete } },
                new[] { new DiffSpan { Start = 0, Length = r.Length, Operation = DiffOperation.Insert } });

        // Each character becomes a one-character string so the line-level LCS in BuildOps is
        // reused; its table holds (l.Length+1)×(r.Length+1) ints, which is what the 8,000 limit
        // above bounds.
        var ops = BuildOps(l.Select(c => c.ToString()).ToArray(), r.Select(c => c.ToString()).ToArray());
        // Each side is collapsed from the same op list. For "abc" against "axc" the ops are Equal
        // a, Delete b, Insert x, Equal c, giving a left Delete span and a right Insert span, both
        // with Start 1 and Length 1.
        return (CollapseSpans(ops, DiffOperation.Delete), CollapseSpans(ops, DiffOperation.Insert));
    }

    /// <summary>Builds an aligned side-by-side document: equal runs fill gaps so change pairs line up.</summary>
    public static SplitDiffDocument BuildSplit(string source, string target, bool ignoreWhitespace = false)
    {
        var a = Split(source, ignoreWhitespace);
        var b = Split(target, ignoreWhitespace);
        // Identical inputs skip BuildOps and become all-Equal rows with matching 1-based line
        // numbers on both sides.
        var ops = a.Length == b.Length && a.Zip(b).All(p => p.First == p.Second)
            ? a.Select((t, i) => new DiffLine
                    { Operation = DiffOperation.Equal, Text = t, SourceLine = i + 1, TargetLine = i + 1 })
                .ToList()
            : BuildOps(a, b);

        var left = new List<SplitDiffLine>();
        var right = new List<SplitDiffLine>();
        var i = 0;
        while (i < ops.Count)
        {
            if (ops[i].Operation == DiffOperation.Equal)
            {
                left.Add(new SplitDiffLine { Text = ops[i].Text, Operation = DiffOperation.Equal });
                right.Add(new SplitDiffLine { Text = ops[i].Text, Operation = DiffOperation.Equal });
                i++;
                continue;
            }

            // A maximal changed run: pair the deletes with the inserts row by row.
            var deletes = new List<string>();
            // BuildOps breaks ties toward Delete, so a changed run usually lists its removed lines
            // first. A run that starts with an insert leaves this list empty, and its inserts are
            // still taken by the next loop.
            while (i < ops.Count && ops[i].Operation == DiffOperation.Delete)
                deletes.Add(ops[i++].Text);
            var inserts = new List<string>();
            while (i < ops.Count && ops[i].Operation == DiffOperation.Insert)
                inserts.Add(ops[i++].Text);

            // Only the first min(deletes, inserts) rows count as modified lines and get character
            // spans. For example, 3 deletes and 1 insert give one paired row plus two delete-only
            // rows.
            var paired = Math.Min(deletes.Count, inserts.Count);
            for (var j = 0; j < paired; j++)
            {
                var (lSpans, rSpans) = CompareCharacters(deletes[j], inserts[j]);
                left.Add(new SplitDiffLine
                    { Text = deletes[j], Operation = DiffOperation.Delete, Spans = lSpans });
                right.Add(new SplitDiffLine
                    { Text = inserts[j], Operation = DiffOperation.Insert, Spans = rSpans });
            }

            for (var j = paired; j < deletes.Count; j++)
            {
                left.Add(new SplitDiffLine { Text = deletes[j], Operation = DiffOperation.Delete });
                // Blank filler keeps both lists the same length so row k on the left faces row k
                // on the right; the filler row carries the operation of its row but has no spans.
                right.Add(new SplitDiffLine { Text = "", Operation = DiffOperation.Delete });
            }

            for (var j = paired; j < inserts.Count; j++)
            {
                left.Add(new SplitDiffLine { Text = "", Operation = DiffOperation.Insert });
                right.Add(new SplitDiffLine { Text = inserts[j], Operation = DiffOperation.Insert });
            }
        }

        return new SplitDiffDocument { SourceLines = left, TargetLines = right };
    }

    /// <summary>Renders hunks as a unified diff (context + -/+ lines) for clipboard and export.</summary>
    public static string ToUnified(IReadOnlyList<DiffHunk> hunks, string sourceLabel, string targetLabel)
    {
        var sb = new StringBuilder();
        // A null label falls back to "source" or "target".
        sb.AppendLine($"--- {sourceLabel ?? "source"}");
        sb.AppendLine($"+++ {targetLabel ?? "target"}");
        if (hunks.Count == 0)
            sb.AppendLine("@@ identical @@");
        foreach (var hunk in hunks)
        {
            // The header counts are derived from the hunk's lines. A hunk with 3 Equal, 1 Delete
            // and 2 Insert lines is written as "-s,4 +t,5", where s and t are its 1-based start
            // lines.
            var sourceCount = hunk.Lines.Count(l => l.Operation is DiffOperation.Equal or DiffOperation.Delete);
            var targetCount = hunk.Lines.Count(l => l.Operation is DiffOperation.Equal or DiffOperation.Insert);
            sb.AppendLine($"@@ -{hunk.SourceStart},{sourceCount} +{hunk.TargetStart},{targetCount} @@");
            foreach (var line in hunk.Lines)
            {
                var prefix = line.Operation switch
                {
                    DiffOperation.Delete => "-",
                    DiffOperation.Insert => "+",
                    _ => " "
                };
                sb.Append(prefix).AppendLine(line.Text);
            }
        }

        return sb.ToString();
    }

    private static string[] Split(string? text, bool ignoreWhitespace)
    {
        // Null or empty text yields no lines, so a diff against it is all Inserts or all Deletes.
        if (string.IsNullOrEmpty(text))
            return Array.Empty<string>();

        if (ignoreWhitespace)
        {
            var normalised = VelreRo.SchemaCompare.Engine.Core.Compare.SqlScriptNormalizer
                .NormalizeSqlScriptText(text);
            // Only the normalizer's output is split here, on '\n'.
            return string.IsNullOrEmpty(normalised) ? Array.Empty<string>() : normalised.Split('\n');
        }

        // CRLF is reduced to LF before splitting, while a lone CR stays inside the line. A
        // trailing newline yields a final empty element: "a\nb\n" becomes ["a", "b", ""].
        return System.Text.RegularExpressions.Regex.Split(text.Replace("\r\n", "\n", StringComparison.Ordinal), "\n");
    }

    private static List<DiffLine> BuildOps(string[] a, string[] b)
    {
        var n = a.Length;
        var m = b.Length;
        // lcs[i, j] holds the LCS length of a[i..] and b[j..]. The extra row and column stay zero
        // so the recurrence reads 0 past either end. Two 1,000-line inputs need about a million
        // ints.
        var lcs = new int[n + 1, m + 1];
        for (var i = n - 1; i >= 0; i--)
        for (var j = m - 1; j >= 0; j--)
            lcs[i, j] = a[i] == b[j] ? lcs[i + 1, j + 1] + 1 : Math.Max(lcs[i + 1, j], lcs[i, j + 1]);

        var ops = new List<DiffLine>();
        var x = 0;
        var y = 0;
        while (x < n && y < m)
        {
            if (a[x] == b[y])
            {
                ops.Add(new DiffLine { Operation = DiffOperation.Equal, Text = a[x], SourceLine = x + 1, TargetLine = y + 1 });
                x++;
                y++;
            }
            else if (lcs[x + 1, y] >= lcs[x, y + 1])
            {
                ops.Add(new DiffLine { Operation = DiffOperation.Delete, Text = a[x], SourceLine = x + 1, TargetLine = y + 1 });
                x++;
            }
            else
            {
                ops.Add(new DiffLine { Operation = DiffOperation.Insert, Text = b[y], SourceLine = x + 1, TargetLine = y + 1 });
                y++;
            }
        }

        while (x < n)
        {
            // Lines left over after one side is exhausted are pure deletes or inserts; the other
            // side's position is recorded as one past its last line.
            ops.Add(new DiffLine { Operation = DiffOperation.Delete, Text = a[x], SourceLine = x + 1, TargetLine = m + 1 });
            x++;
        }

        while (y < m)
        {
            ops.Add(new DiffLine { Operation = DiffOperation.Insert, Text = b[y], SourceLine = n + 1, TargetLine = y + 1 });
            y++;
        }

        return ops;
    }

    private static List<DiffHunk> GroupHunks(List<DiffLine> ops, int context)
    {
        var hunks = new List<DiffHunk>();
        var i = 0;
        while (i < ops.Count)
        {
            while (i < ops.Count && ops[i].Operation == DiffOperation.Equal)
                i++;
            if (i >= ops.Count)
                break;

            // A hunk opens up to context Equal lines before its first change, clamped at the start
            // of the list.
            var start = Math.Max(0, i - context);
            var end = i;
            while (end < ops.Count)
            {
                if (ops[end].Operation != DiffOperation.Equal)
                {
                    end++;
                    continue;
                }

                var run = 0;
                var k = end;
                while (k < ops.Count && ops[k].Operation == DiffOperation.Equal)
                {
                    run++;
                    k++;
                }

                // Equal runs of up to 2×context lines are absorbed into the hunk. With context 3,
                // changes separated by 6 equal lines stay in one hunk, while 7 split it. The
                // trailing 3 and the next leading 3 then cannot overlap.
                if (run > context * 2)
                    break;
                end = k;
            }

            // The hunk closes with up to context Equal lines after its last change.
            end = Math.Min(ops.Count, end + context);
            var lines = ops.GetRange(start, end - start);
            hunks.Add(new DiffHunk
            {
                SourceStart = lines[0].SourceLine,
                TargetStart = lines[0].TargetLine,
                Lines = lines
            });
            // The scan resumes after this hunk's trailing context.
            i = end;
        }

        return hunks;
    }

    private static IReadOnlyList<DiffSpan> CollapseSpans(List<DiffLine> ops, DiffOperation wanted)
    {
        var spans = new List<DiffSpan>();
        // offset tracks the position in the string for the wanted side. Equal and wanted ops
        // advance it, while the other side's ops are skipped because their characters are not in
        // this string.
        var offset = 0;
        var p = 0;
        while (p < ops.Count)
        {
            if (ops[p].Operation == DiffOperation.Equal)
            {
                offset += ops[p].Text.Length;
                p++;
                continue;
            }

            if (ops[p].Operation != wanted)
            {
                p++;
                continue;
            }

            var start = offset;
            var length = 0;
            while (p < ops.Count && ops[p].Operation == wanted)
            {
                length += ops[p].Text.Length;
                offset += ops[p].Text.Length;
                p++;
            }

            if (length > 0)
                spans.Add(new DiffSpan { Start = start, Length = length, Operation = wanted });
        }

        return spans;
    }
}
