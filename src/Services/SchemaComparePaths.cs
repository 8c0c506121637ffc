namespace VelreRo.SchemaCompare.Services;

/// <summary>Folders of the running program.</summary>
public static class SchemaComparePaths
{
    /// <summary>The folder that holds the running program's assemblies.</summary>
    public static string GetExecutableDirectory() => AppContext.BaseDirectory;
}
