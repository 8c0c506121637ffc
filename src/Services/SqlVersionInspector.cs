/*
 * Turns a server version string into a ConnectionProbe without a live connection. It flags Azure,
 * then derives the engine major and product year, either from a "SQL Server <year>" phrase or from
 * a dotted version number.
 */
using System;
using System.Text.RegularExpressions;

namespace VelreRo.SchemaCompare.Services;

public static class SqlVersionInspector
{
    /// <summary>from_version / to_version 字串解析（不需 live DB）。</summary>
    public static ConnectionProbe FromVersion(string? version)
    {
        var text = version ?? "";
        // Azure is detected if either phrase appears, in any casing.
        var isAzure = text.Contains("SQL Azure", StringComparison.OrdinalIgnoreCase)
                      || text.Contains("Azure SQL", StringComparison.OrdinalIgnoreCase);
        var (engineMajor, productYear) = ParseEngine(text, isAzure);
        return new ConnectionProbe
        {
            VersionText = text,
            IsAzureSql = isAzure,
            EngineMajor = engineMajor,
            ProductYear = productYear
        };
    }

    /// <summary>
    /// 由 @@VERSION 文字與 Azure 偵測結果推算引擎世代與對外年份。
    /// 例如：SQL Server 2019 → (15, 2019)；Azure SQL → (17, 2025)。
    /// </summary>
    public static (int EngineMajor, int ProductYear) ParseEngine(string version, bool isAzureSql)
    {
        // Azure always maps to the fixed pair, whatever the rest of the text says.
        if (isAzureSql)
            return (17, 2025);

        var text = version ?? "";
        var m = Regex.Match(text, @"SQL Server\s+(20\d{2})", RegexOptions.IgnoreCase);
        if (m.Success && int.TryParse(m.Groups[1].Value, out var yr))
        {
            // A year missing from this table gives 0, so control falls through to the
            // dotted-version match instead of returning.
            var engine = yr switch
            {
                2016 => 13,
                2017 => 14,
                2019 => 15,
                2022 => 16,
                2025 => 17,
                _ => 0
            };
            if (engine > 0)
                return (engine, yr);
        }

        // Only majors 11 through 17 match; text carrying just "16.0.1000.6" gives (16, 2022),
        // while majors 11 and 12 return a year of 0.
        var em = Regex.Match(text, @"\b(1[1-7])\.\d+\.\d+");
        if (em.Success && int.TryParse(em.Groups[1].Value, out var engineMajor))
        {
            var productYear = engineMajor switch
            {
                13 => 2016,
                14 => 2017,
                15 => 2019,
                16 => 2022,
                17 => 2025,
                _ => 0
            };
            return (engineMajor, productYear);
        }

        return (0, 0);
    }
}
