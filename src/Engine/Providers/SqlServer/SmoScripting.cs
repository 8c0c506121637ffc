/*
 * Turns SQL Server objects scripted through SMO into normalized DDL text and reshapes that text
 * for deployment scripts. NewScriptingOptions builds the ScriptingOptions that GetCanonicalScript
 * and GetCleanDdl pass to IScriptable.Script; JoinLines then joins the returned lines and
 * SqlScriptNormalizer normalizes them. FormatProgrammableObjectSql splits programmable-object DDL
 * into a session SET header, a CREATE OR ALTER body, trigger tail batches and CREATE INDEX groups,
 * joined with GO separators. Table DDL passes through StripBatchOnlyDdlFromTableScript and
 * StripForeignKeyDdl, and BuildTableCreateSql wraps the result in an existence check that runs it
 * from chunked string literals. No state is shared between calls apart from static read-only
 * regexes and sets.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Text.RegularExpressions;
using VelreRo.SchemaCompare.Engine.Core.Compare;
using VelreRo.SchemaCompare.Engine.Core.Models;
using Microsoft.SqlServer.Management.Smo;

namespace VelreRo.SchemaCompare.Engine.Providers.SqlServer;

public static class SmoScripting
{
    /// <summary>
    /// With noForeignKeys set, foreign keys are left out while primary keys, unique keys, checks,
    /// defaults and indexes are still scripted; otherwise DriAll turns on every declarative
    /// constraint kind.
    /// </summary>
    public static ScriptingOptions NewScriptingOptions(bool noForeignKeys = false)
    {
        var opts = new ScriptingOptions
        {
            ScriptDrops = false,
            WithDependencies = false,
            SchemaQualify = true,
            IncludeIfNotExists = false,
            Indexes = true,
            Triggers = false,
            FullTextIndexes = false,
            NoCollation = false,
            Default = true,
            ExtendedProperties = true,
            EnforceScriptingOptions = true,
            AnsiPadding = true,
            IncludeHeaders = false,
            ScriptBatchTerminator = false,
            NoCommandTerminator = false
        };

        // A failing setter for either index flag is swallowed, so the returned options are still
        // usable.
        try { opts.ClusteredIndexes = true; } catch { }
        try { opts.NonClusteredIndexes = true; } catch { }

        if (noForeignKeys)
        {
            // DriAll is cleared before the single DRI flags are assigned, so the flags set after
            // it decide what is scripted.
            opts.DriAll = false;
            try { opts.DriAllConstraints = false; } catch { }
            try { opts.DriAllKeys = false; } catch { }
            opts.DriPrimaryKey = true;
            opts.DriUniqueKeys = true;
            opts.DriChecks = true;
            opts.DriDefaults = true;
            opts.DriIndexes = true;
            opts.DriForeignKeys = false;
        }
        else
        {
            opts.DriAll = true;
        }

        return opts;
    }

    // ========= GetCanonicalScript =========
    public static string GetCanonicalScript(IScriptable obj, ScriptingOptions options = null)
    {
        // A null options argument falls back to the defaults with all constraints, foreign keys
        // included.
        if (options is null) options = NewScriptingOptions();

        try
        {
            var raw = JoinLines(obj.Script(options));
            var normalized = SqlScriptNormalizer.NormalizeSqlScriptText(raw);
            return normalized;
        }
        catch (Exception ex)
        {
            // A failing Script call yields a marker string holding the exception message instead
            // of throwing, so every object still gets text to compare.
            return "<<UNSCRIPTABLE: " + ex.Message + ">>";
        }
    }

    public static string GetCleanDdl(IScriptable obj)
    {
        var options = NewScriptingOptions();
        try
        {
            var raw = JoinLines(obj.Script(options));
            // Trailing semicolons are removed after normalization; on failure the result is a SQL
            // comment line rather than the marker used by GetCanonicalScript.
            return SqlScriptNormalizer.NormalizeSqlScriptText(raw).TrimEnd(';');
        }
        catch (Exception ex) { return "-- UNSCRIPTABLE: " + ex.Message; }
    }

    public static string ConvertToCreateOrAlter(string ddl)
        => FormatProgrammableObjectSql(ddl);

    /// <summary>
    /// Makes one pass over the lines with a four-state machine, then rebuilds the script as
    /// GO-separated batches: deduplicated session SET header, CREATE OR ALTER body, trigger tail
    /// batches, then one batch per CREATE INDEX group.
    /// </summary>
    public static string FormatProgrammableObjectSql(string ddl)
    {
        if (string.IsNullOrWhiteSpace(ddl)) return "";

        var lines = Regex.Split(ddl, "\\r?\\n");
        var leadingHeader = new List<string>();
        var body = new List<string>();
        var indexGroups = new List<List<string>>();
        List<string> currentIndex = null;
        // The state never leaves index: once a CREATE INDEX line is seen, every later line belongs
        // to an index group.
        string state = "leading";   // leading | body | trailing_sets | index

        foreach (var rawLine in lines)
        {
            var trimmed = rawLine.Trim();

            if (state == "leading" || state == "trailing_sets")
            {
                // Blank and comment lines are dropped only in these two states; inside the body
                // they are kept.
                if (trimmed.Length == 0 || trimmed.StartsWith("--", StringComparison.Ordinal))
                    continue;

                if (IsSessionSetLine(trimmed, out var setName))
                {
                    // ANSI_NULLS, QUOTED_IDENTIFIER and ANSI_PADDING never enter the header, and
                    // any other option keeps only its first SET line, e.g. SET ARITHABORT OFF is
                    // dropped after SET ARITHABORT ON.
                    if (FilePreambleSessionOptions.Contains(setName))
                        continue;
                    if (leadingHeader.Exists(s => s.StartsWith("SET " + setName, StringComparison.OrdinalIgnoreCase)))
                        continue;
                    leadingHeader.Add(EnsureSetSemicolon(trimmed));
                    continue;
                }

                if (IsCreateIndexLine(trimmed))
                {
                    state = "index";
                    currentIndex = new List<string> { rawLine };
                    indexGroups.Add(currentIndex);
                    continue;
                }
                // The first other line starts the body; after SETs inside the body it returns there.
                state = "body";
            }

            // No continue precedes this check, so the line that switched leading or trailing_sets
            // to body is handled here in the same iteration and lands in the body.
            if (state == "body")
            {
                if (IsSessionSetLine(trimmed, out var setName))
                {
                    // A SET inside the body switches to trailing_sets, where following blank and
                    // comment lines are dropped until the next ordinary line returns to body.
                    state = "trailing_sets";
                    // Session-SET im Tail-Block → ebenfalls Header
                    if (!FilePreambleSessionOptions.Contains(setName)
                        && !leadingHeader.Exists(s => s.StartsWith("SET " + setName, StringComparison.OrdinalIgnoreCase)))
                        leadingHeader.Add(EnsureSetSemicolon(trimmed));
                }
                else if (IsCreateIndexLine(trimmed))
                {
                    state = "index";
                    currentIndex = new List<string> { rawLine };
                    indexGroups.Add(currentIndex);
                }
                else
                {
                    // Body lines keep their original indentation; only the joined text is trimmed
                    // later.
                    body.Add(rawLine);
                }
            }
            else if (state != "leading" && state != "trailing_sets")
            {
                // index state
                if (IsSessionSetLine(trimmed, out _)) continue;
                // In index state SET lines are discarded, each CREATE INDEX line opens a new
                // group, and every other line, blank ones included, extends the current group.
                if (IsCreateIndexLine(trimmed))
                {
                    currentIndex = new List<string> { rawLine };
                    indexGroups.Add(currentIndex);
                }
                else
                    currentIndex?.Add(rawLine);
            }
        }

        var bodyText = string.Join("\n", body).Trim();
        // Only the very start of the body is rewritten, since ^ without Multiline anchors to the
        // text start; e.g. CREATE PROC dbo.p becomes CREATE OR ALTER PROC dbo.p, and an existing
        // OR ALTER is not doubled.
        bodyText = Regex.Replace(bodyText,
            @"^\s*CREATE\s+(OR\s+ALTER\s+)?(PROCEDURE|PROC|VIEW|FUNCTION|TRIGGER)\b",
            @"CREATE OR ALTER $2",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);

        // Inner-SET-Banner im Body entfernen.
        bodyText = Regex.Replace(bodyText,
            @"\r?\n\s*SET\s+(ANSI_NULLS|QUOTED_IDENTIFIER|ANSI_PADDING|ARITHABORT|CONCAT_NULL_YIELDS_NULL|" +
            @"ANSI_WARNINGS|NUMERIC_ROUNDABORT)\b[^\r\n]*", "", RegexOptions.IgnoreCase);

        // Trigger: nachgestellte ENABLE/DISABLE- und EXEC-Blöcke
        // als eigene GO-Batches ans Ende staffeln
        var triggerTrailingBatches = new List<string>();
        // Only a body that begins with a trigger creation has its tail split off.
        if (Regex.IsMatch(bodyText,
                @"^\s*CREATE\s+(OR\s+ALTER\s+)?TRIGGER\b", RegexOptions.IgnoreCase))
        {
            bodyText = SplitTriggerTrailingBatches(bodyText, triggerTrailingBatches);
        }

        var parts = new List<string>();
        // Batch order is header, body, trigger tail, index groups; e.g. header SET ARITHABORT ON;
        // and a view body give "SET ARITHABORT ON;\nGO\n\nCREATE OR ALTER VIEW ...". An empty body
        // or index group adds no batch.
        if (leadingHeader.Count > 0) parts.Add(string.Join("\n", leadingHeader));
        if (!string.IsNullOrWhiteSpace(bodyText)) parts.Add(bodyText.Trim());
        parts.AddRange(triggerTrailingBatches);

        foreach (var group in indexGroups)
        {
            var groupText = string.Join("\n", group).Trim();
            if (!string.IsNullOrWhiteSpace(groupText)) parts.Add(groupText);
        }

        return string.Join("\nGO\n\n", parts).Trim();
    }

    /// Splits trailing trigger disable/enable and EXEC blocks out of the
    /// CREATE OR ALTER body. These must run in separate GO batches (after CREATE).
    private static string SplitTriggerTrailingBatches(
        string bodyText, List<string> trailingBatches)
    {
        // Once the first ENABLE/DISABLE or trigger-order/extended-property EXEC line appears,
        // every remaining line goes to the tail; none goes back into the kept body.
        var lines = Regex.Split(bodyText, "\\r?\\n");
        var kept = new List<string>();
        // ENABLE/DISABLE statements are deduplicated by a key with collapsed whitespace, no
        // semicolon and upper case, so "disable  trigger t on x;" and "DISABLE TRIGGER t ON x" add
        // only one batch.
        var seenState = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        string currentExec = null;

        // An EXEC may span several lines: currentExec gathers them until the next EXEC, the next
        // ENABLE/DISABLE or the end, and FlushExec then emits them as one batch.
        void FlushExec()
        {
            if (currentExec == null) return;
            trailingBatches.Add(currentExec.Trim());
            currentExec = null;
        }

        bool inTail = false;
        foreach (var rawLine in lines)
        {
            var trimmed = rawLine.Trim();

            if (!inTail)
            {
                // The first post statement does not continue, so it falls through and is handled
                // by the tail rules below.
                if (IsTriggerPostStatement(trimmed))
                    inTail = true;
                else
                {
                    kept.Add(rawLine);
                    continue;
                }
            }

            // Blank lines are dropped in the tail, including those inside a multi-line EXEC.
            if (string.IsNullOrWhiteSpace(trimmed)) continue;

            if (IsEnableOrDisableTrigger(trimmed))
            {
                FlushExec();
                var normalized = EnsureStatementSemicolon(trimmed);
                var key = NormalizeTriggerEnableKey(normalized);
                if (seenState.Add(key))
                    trailingBatches.Add(normalized);
                continue;
            }

            // In the tail any EXEC starts a new batch, not only the trigger-order and
            // extended-property calls that opened the tail.
            if (IsExecStatementStart(trimmed))
            {
                FlushExec();
                currentExec = rawLine.TrimEnd();
                continue;
            }

            // A line outside any EXEC becomes its own batch ending in one semicolon.
            if (currentExec != null)
                currentExec += "\n" + rawLine.TrimEnd();
            else
                trailingBatches.Add(EnsureStatementSemicolon(trimmed));
        }

        // Without this final flush the last pending EXEC would be lost.
        FlushExec();
        return string.Join("\n", kept).Trim();
    }

    // An EXEC in the trigger body stays there; only the trigger-order and extended-property calls
    // that the scripter writes after the trigger start the tail.
    private static bool IsTriggerPostStatement(string trimmed)
        => IsEnableOrDisableTrigger(trimmed)
           || Regex.IsMatch(trimmed, @"^(EXEC|EXECUTE)\s+(sys\.)?sp_(settriggerorder|addextendedproperty)\b", RegexOptions.IgnoreCase);

    private static bool IsEnableOrDisableTrigger(string trimmed)
        => Regex.IsMatch(trimmed, @"^(ENABLE|DISABLE)\s+TRIGGER\b", RegexOptions.IgnoreCase);

    private static bool IsExecStatementStart(string trimmed)
        => Regex.IsMatch(trimmed, @"^(EXEC|EXECUTE)\b", RegexOptions.IgnoreCase);

    private static string EnsureStatementSemicolon(string stmt)
    {
        // Trailing semicolons collapse to one, e.g. "ENABLE TRIGGER t ON x ;;" gives "ENABLE
        // TRIGGER t ON x;".
        var s = stmt.Trim().TrimEnd(';').Trim();
        return s + ";";
    }

    private static string NormalizeTriggerEnableKey(string stmt)
        => WhitespaceCollapseRegex.Replace(stmt.Trim().TrimEnd(';'), " ").ToUpperInvariant();

    /// <summary>
    /// Matches only a trimmed line starting with SET and one of seven session options; group 1
    /// returns the option name as written.
    /// </summary>
    private static readonly Regex SessionSetLineRegex = new(
        @"^SET\s+(ANSI_NULLS|QUOTED_IDENTIFIER|ANSI_PADDING|ARITHABORT|" +
        @"CONCAT_NULL_YIELDS_NULL|ANSI_WARNINGS|NUMERIC_ROUNDABORT)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Options never added to the header built by FormatProgrammableObjectSql; lookups ignore case,
    /// like the header duplicate check.
    /// </summary>
    private static readonly HashSet<string> FilePreambleSessionOptions = new(StringComparer.OrdinalIgnoreCase)
    {
        "ANSI_NULLS", "QUOTED_IDENTIFIER", "ANSI_PADDING"
    };

    private static readonly Regex WhitespaceCollapseRegex = new(@"\s+", RegexOptions.Compiled);

    /// Standard SQL file preamble (behavioral parity with T-SQL client/driver handling).
    public static IReadOnlyList<string> SessionOptionsPreambleLines { get; } = new[]
    {
        "SET ANSI_NULLS ON;",
        "SET QUOTED_IDENTIFIER ON;",
        "GO",
        ""
    };

    /// <summary>
    /// optionName is empty whenever the line is not a session SET.
    /// </summary>
    private static bool IsSessionSetLine(string trimmedLine, out string optionName)
    {
        optionName = "";
        var m = SessionSetLineRegex.Match(trimmedLine);
        if (!m.Success) return false;
        optionName = m.Groups[1].Value;
        return true;
    }

    /// <summary>
    /// Accepts an optional UNIQUE, then an optional CLUSTERED or NONCLUSTERED directly before
    /// INDEX; any other word between CREATE and INDEX makes the line not match.
    /// </summary>
    private static bool IsCreateIndexLine(string trimmedLine)
        => Regex.IsMatch(trimmedLine,
            @"^CREATE\s+(UNIQUE\s+)?(CLUSTERED\s+|NONCLUSTERED\s+)?INDEX\b", RegexOptions.IgnoreCase);

    /// <summary>
    /// Same normalization as EnsureStatementSemicolon, applied to header SET lines.
    /// </summary>
    private static string EnsureSetSemicolon(string setLine)
    {
        var s = setLine.Trim().TrimEnd(';').Trim();
        return s + ";";
    }

    /// <summary>
    /// Removes blank lines, comment lines and SET ANSI_NULLS, QUOTED_IDENTIFIER or ANSI_PADDING
    /// lines only from the top; the first other line stops the scan, and everything from it on is
    /// kept, later SET lines included.
    /// </summary>
    public static string StripLeadingSessionSetOptions(string ddl)
    {
        if (string.IsNullOrWhiteSpace(ddl)) return "";
        var lines = Regex.Split(ddl, "\\r?\\n");
        var start = 0;
        while (start < lines.Length)
        {
            var trimmed = lines[start].Trim();
            if (trimmed.Length == 0 || trimmed.StartsWith("--", StringComparison.Ordinal))
            { start++; continue; }
            if (Regex.IsMatch(trimmed,
                    @"^SET\s+(ANSI_NULLS|QUOTED_IDENTIFIER|ANSI_PADDING)\b", RegexOptions.IgnoreCase))
            { start++; continue; }
            break;
        }
        return string.Join("\n", lines.Skip(start)).Trim();
    }

    // ========= DML-Helper =========
    public static IReadOnlyList<string> ConvertToSqlLiteralChunks(string sqlBody, int chunkSize = 3000)
    {
        // Quotes are doubled before chunking so each chunk can sit inside N'...'; a null body is
        // treated as empty.
        var escaped = (sqlBody ?? "").Replace("'", "''", StringComparison.Ordinal);
        var chunks = new List<string>();
        for (int i = 0; i < escaped.Length; i += chunkSize)
        {
            int len = Math.Min(chunkSize, escaped.Length - i);
            // Every quote in escaped sits in an adjacent pair and each chunk starts on a pair
            // boundary, so an odd count means the last character opens a pair; dropping it keeps
            // the pair whole. E.g. chunkSize 4 on "abc''d" gives "abc" and "''d".
            if (len > 1 && i + len < escaped.Length && escaped.AsSpan(i, len).Count('\'') % 2 == 1)
                len--;
            chunks.Add(escaped.Substring(i, len));
            // Together with the loop's i += chunkSize this advances i by len, so a shortened chunk
            // leaves no gap: in the example i goes from 0 to 3.
            i += len - chunkSize;
        }
        // An empty body still yields one empty chunk, so callers always emit at least one
        // assignment.
        if (chunks.Count == 0) chunks.Add("");
        return chunks;
    }

    public static string ConvertToChunkedNvarcharMaxAssignment(string variableName, string sqlBody)
    {
        var chunks = ConvertToSqlLiteralChunks(sqlBody);
        var lines = new List<string> { $"DECLARE {variableName} nvarchar(max) = N'';" };
        foreach (var c in chunks)
            lines.Add($"SET {variableName} = {variableName} + N'{c}';");
        return string.Join("\r\n", lines);
    }

    /// <summary>
    /// Builds a bracketed type name with a size suffix: length types use MaximumLength with -1
    /// shown as max, e.g. [nvarchar](max); decimal and numeric add precision and scale, e.g.
    /// [decimal](18,2); time types add a scale only within 0 to 7; every other type is just [name].
    /// </summary>
    public static string GetColumnTypeString(Column column)
    {
        var dataType = column.DataType;
        var baseType = dataType.Name ?? "";
        var typeDef = $"[{baseType}]";
        var lower = baseType.ToLowerInvariant();

        switch (lower)
        {
            case "nvarchar":
            case "varchar":
            case "char":
            case "nchar":
            case "varbinary":
            case "binary":
                {
                    string lenStr = dataType.MaximumLength == -1 ? "max" : dataType.MaximumLength.ToString();
                    typeDef += $"({lenStr})";
                    break;
                }
            case "decimal":
            case "numeric":
                typeDef += $"({dataType.NumericPrecision},{dataType.NumericScale})";
                break;
            case "datetime2":
            case "time":
            case "datetimeoffset":
                if (dataType.NumericScale >= 0 && dataType.NumericScale <= 7)
                    typeDef += $"({dataType.NumericScale})";
                break;
        }
        return typeDef;
    }

    /// <summary>
    /// Computed columns return only the AS expression and PERSISTED, with no type, nullability or
    /// default. Otherwise the parts are type, optional IDENTITY(seed,increment), NULL or NOT NULL,
    /// and an optional named default, e.g. [int] IDENTITY(1,1) NOT NULL.
    /// </summary>
    public static string GetColumnDefinition(Column column, string tableName)
    {
        if (column.Computed)
        {
            var persisted = column.IsPersisted ? " PERSISTED" : "";
            return "AS " + column.ComputedText + persisted;
        }

        var parts = new List<string> { GetColumnTypeString(column) };
        if (column.Identity)
            parts.Add($"IDENTITY({column.IdentitySeed},{column.IdentityIncrement})");
        parts.Add(column.Nullable ? "NULL" : "NOT NULL");

        var dc = column.DefaultConstraint;
        if (dc is not null)
        {
            // An unnamed default gets DF_table_column, e.g. DF_Orders_Status for table Orders and
            // column Status.
            var defName = string.IsNullOrEmpty(dc.Name)
                ? "DF_" + tableName + "_" + column.Name
                : dc.Name;
            parts.Add("CONSTRAINT [" + defName + "] DEFAULT " + dc.Text);
        }

        return string.Join(" ", parts);
    }

    /// <summary>
    /// Same layout as the SMO overload, but the type text comes from TypeString, and a default is
    /// written only when DefaultText is non-empty, whatever DefaultName holds.
    /// </summary>
    public static string GetColumnDefinition(ColumnModel column, string tableName)
    {
        if (column.Computed)
        {
            var persisted = column.IsPersisted ? " PERSISTED" : "";
            return "AS " + column.ComputedText + persisted;
        }

        var parts = new List<string> { column.TypeString };
        if (column.Identity)
            parts.Add($"IDENTITY({column.IdentitySeed},{column.IdentityIncrement})");
        parts.Add(column.Nullable ? "NULL" : "NOT NULL");
        if (!string.IsNullOrEmpty(column.DefaultText))
        {
            var defName = string.IsNullOrEmpty(column.DefaultName)
                ? "DF_" + tableName + "_" + column.Name
                : column.DefaultName;
            parts.Add("CONSTRAINT [" + defName + "] DEFAULT " + column.DefaultText);
        }
        return string.Join(" ", parts);
    }

    /// <summary>
    /// A missing DataType gives an empty type name and zero sizes, identity seed and increment are
    /// zero unless Identity is set, computed text and PERSISTED are kept only for computed columns,
    /// and default name and text stay unset when there is no default constraint.
    /// </summary>
    public static ColumnModel ToColumnModel(Column column)
    {
        var c = new ColumnModel
        {
            Name = column.Name,
            DataTypeName = column.DataType?.Name ?? "",
            MaxLength = column.DataType?.MaximumLength ?? 0,
            Precision = column.DataType?.NumericPrecision ?? 0,
            Scale = column.DataType?.NumericScale ?? 0,
            Nullable = column.Nullable,
            Identity = column.Identity,
            IdentitySeed = column.Identity ? Convert.ToInt64(column.IdentitySeed) : 0,
            IdentityIncrement = column.Identity ? Convert.ToInt64(column.IdentityIncrement) : 0,
            Computed = column.Computed,
            ComputedText = column.Computed ? (column.ComputedText ?? "") : "",
            IsPersisted = column.Computed && column.IsPersisted,
        };
        var dc = column.DefaultConstraint;
        if (dc is not null) { c.DefaultName = dc.Name; c.DefaultText = dc.Text; }
        return c;
    }

    // ========= Per-Type-Helper =========
    // Nur noch eine Implementierung (SqlScriptNormalizer); Aufrufer nutzen direkt
    // SqlScriptNormalizer.NormalizeSqlScriptText — diese Überladung bleibt als Alias bestehen.
    public static string NormalizeSqlScriptText(string text)
        => SqlScriptNormalizer.NormalizeSqlScriptText(text);

    /// <summary>
    /// First removes each CREATE or ALTER TRIGGER block that follows a line break, up to the next
    /// line starting with CREATE, ALTER, EXEC or GO or the end of the text, then ALTER TABLE ...
    /// ENABLE TRIGGER statements, and finally all foreign key DDL through StripForeignKeyDdl.
    /// </summary>
    public static string StripBatchOnlyDdlFromTableScript(string ddl)
    {
        if (string.IsNullOrWhiteSpace(ddl)) return "";
        // Nur filterweise triggerartige Blöcke aus dem Tabellen-CREATE entfernen.
        var noReferences = Regex.Replace(
            Regex.Replace(ddl, @"\r?\n\s*(CREATE|ALTER)\s+(OR\s+ALTER\s+)?TRIGGER\b[\s\S]*?(?=\r?\n\s*(CREATE|ALTER|EXEC|GO)\b|$)", "\n", RegexOptions.IgnoreCase),
            @"\r?\n\s*ALTER\s+TABLE\s+\S+\s+ENABLE\s+TRIGGER\s+\S+\s*;?",
            "\n",
            RegexOptions.IgnoreCase);
        return StripForeignKeyDdl(noReferences);
    }

    /// Strips FK constraint DDL from a CREATE TABLE script so FKs can be applied after
    /// all dependent tables exist (creates idempotent, order-independent).
    ///
    /// Covers three shapes:
    /// 1. Inline `CONSTRAINT [FK_…] FOREIGN KEY (…) REFERENCES …` in the table body.
    /// 2. Standalone `ALTER TABLE … [WITH CHECK/NOCHECK] ADD CONSTRAINT … FOREIGN KEY`.
    /// 3. `ALTER TABLE … CHECK CONSTRAINT [FK_…]` (CHECK-only variant).
    public static string StripForeignKeyDdl(string ddl)
    {
        if (string.IsNullOrWhiteSpace(ddl)) return "";
        var working = ddl;
        // Constraint names are gathered before any text is removed, because the CHECK CONSTRAINT
        // pass below matches by these names; the set absorbs names that both patterns find.
        var refs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (Match m in Regex.Matches(
            working,
            @"ADD\s+CONSTRAINT\s+(\[?(?<n>[^\s\]]+)\]?)\s+FOREIGN\s+KEY",
            RegexOptions.IgnoreCase))
        {
            // Group n holds the name without brackets, e.g. [FK_Order_Customer] yields
            // FK_Order_Customer.
            var name = m.Groups["n"].Success ? m.Groups["n"].Value : m.Groups[1].Value.Trim('[', ']');
            if (!string.IsNullOrWhiteSpace(name)) refs.Add(name);
        }

        foreach (Match m in Regex.Matches(
            working,
            @"CONSTRAINT\s+(\[?(?<n>[^\s\]]+)\]?)\s+FOREIGN\s+KEY",
            RegexOptions.IgnoreCase))
        {
            var name = m.Groups["n"].Success ? m.Groups["n"].Value : m.Groups[1].Value.Trim('[', ']');
            if (!string.IsNullOrWhiteSpace(name)) refs.Add(name);
        }

        // Removes ALTER TABLE ... ADD CONSTRAINT ... FOREIGN KEY (...) REFERENCES target (...)
        // written on one line; the next pass covers REFERENCES placed on the following line.
        working = Regex.Replace(
            working,
            @"\r?\n\s*ALTER\s+TABLE\s+\S+\s+(?:WITH\s+(?:NOCHECK|CHECK)\s+)?ADD\s+CONSTRAINT\s+\S+\s+FOREIGN\s+KEY\s*\([^)]*\)\s*REFERENCES\s+\S+\s*(?:\([^)]*\))?",
            "",
            RegexOptions.IgnoreCase);

        working = Regex.Replace(
            working,
            @"\r?\n\s*ALTER\s+TABLE\s+\S+\s+(?:WITH\s+(?:NOCHECK|CHECK)\s+)?ADD\s+CONSTRAINT\s+\S+\s+FOREIGN\s+KEY\s*\([^)]*\)\s*\r?\n\s*REFERENCES\s+\S+\s*(?:\([^)]*\))?",
            "",
            RegexOptions.IgnoreCase);

        // The name is escaped so characters such as dots in it match literally.
        foreach (var name in refs)
        {
            var pat = Regex.Escape(name);
            working = Regex.Replace(
                working,
                @"\r?\n\s*ALTER\s+TABLE\s+\S+\s+CHECK\s+CONSTRAINT\s+\[?" + pat + @"\]?\s*;?",
                "",
                RegexOptions.IgnoreCase);
        }

        // Also drops CHECK CONSTRAINT lines whose name starts with FK_, even when no FOREIGN KEY
        // definition for that name was seen.
        working = Regex.Replace(
            working,
            @"\r?\n\s*ALTER\s+TABLE\s+\S+\s+CHECK\s+CONSTRAINT\s+\[?FK_[^\r\n;\]]+\]?\s*;?",
            "",
            RegexOptions.IgnoreCase);

        // Remove inline CONSTRAINT … FOREIGN KEY … REFERENCES clauses inside CREATE TABLE.
        working = Regex.Replace(
            working,
            @",?\s*CONSTRAINT\s+\S+\s+FOREIGN\s+KEY\s*\([^)]*\)\s*REFERENCES\s+\S+\s*(?:\([^)]*\))?",
            "",
            RegexOptions.IgnoreCase);

        // Removes REFERENCES clauses left on a line of their own with a column list, together with
        // an optional semicolon.
        working = Regex.Replace(
            working,
            @"\r?\n\s*REFERENCES\s+\S+\s*\([^)]*\)\s*;?",
            "",
            RegexOptions.IgnoreCase);

        // Catch-all for remaining ALTER TABLE lines naming FOREIGN KEY; only that line is removed,
        // and text on following lines stays.
        working = Regex.Replace(
            working,
            @"\r?\n\s*ALTER\s+TABLE\b[^\r\n]*\bFOREIGN\s+KEY\b[^\r\n]*",
            "",
            RegexOptions.IgnoreCase);

        return working.Trim();
    }

    public static string BuildTableCreateSql(string schema, string name, string createDdlWithoutFks)
    {
        var body = StripBatchOnlyDdlFromTableScript((createDdlWithoutFks ?? "").TrimEnd(';'));
        var fqn = NamedObjectModel.GetDisplayName(schema, name);
        var chunked = ConvertToChunkedNvarcharMaxAssignment("@sql_create", body);
        return $"IF OBJECT_ID(N'{fqn?.Replace("'", "''")}', N'U') IS NULL\r\nBEGIN\r\n    {chunked}\r\n    EXEC sys.sp_executesql @sql_create;\r\nEND";
    }

    /// <summary>
    /// Null or empty collections give an empty string; lines are joined with \n and get no trailing
    /// line break.
    /// </summary>
    private static string JoinLines(StringCollection lines)
    {
        if (lines is null || lines.Count == 0) return "";
        var sb = new System.Text.StringBuilder();
        for (int i = 0; i < lines.Count; i++)
        {
            if (i > 0) sb.Append('\n');
            sb.Append(lines[i]);
        }
        return sb.ToString();
    }
}
