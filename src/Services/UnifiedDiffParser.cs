/*
 * Plain data shapes for diff results: operation-tagged lines with source and target line numbers
 * grouped into hunks, plus a split view of separate source and target line lists.
 */
using System;
using System.Collections.Generic;

namespace VelreRo.SchemaCompare.Services;

public sealed class DiffLine
{
    public DiffOperation Operation { get; init; }
    public int SourceLine { get; init; }
    public int TargetLine { get; init; }
    public string Text { get; init; } = "";
}

public sealed class DiffHunk
{
    public int SourceStart { get; init; }
    public int TargetStart { get; init; }
    /// <summary>
    /// Collection properties default to empty arrays, so consumers can enumerate them without null
    /// checks.
    /// </summary>
    public IReadOnlyList<DiffLine> Lines { get; init; } = Array.Empty<DiffLine>();
}

public sealed class DiffSpan
{
    public int Start { get; init; }
    public int Length { get; init; }
    public DiffOperation Operation { get; init; }
}

public sealed class SplitDiffLine
{
    public DiffOperation Operation { get; init; }
    public string Text { get; init; } = "";
    /// <summary>
    /// Each split line carries its own list of spans, each with a start, a length and an operation.
    /// </summary>
    public IReadOnlyList<DiffSpan> Spans { get; init; } = Array.Empty<DiffSpan>();
}

public sealed class SplitDiffDocument
{
    public IReadOnlyList<SplitDiffLine> SourceLines { get; init; } = Array.Empty<SplitDiffLine>();
    public IReadOnlyList<SplitDiffLine> TargetLines { get; init; } = Array.Empty<SplitDiffLine>();
}
