/*
 * Token categories for SQL text; Text is the default value.
 */
using System.IO.Compression;
using System.Text.Json;
using VelreRo.SchemaCompare.Engine.Core.Models;
using VelreRo.SchemaCompare.Services;

namespace VelreRo.SchemaCompare.Engine.Reporting;

internal enum SqlTokenKind
{
    Text,
    Keyword,
    String,
    Comment
}
