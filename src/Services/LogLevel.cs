/*
 * Three log severities ordered Info, Warning, Error; Info is the default.
 */
namespace VelreRo.SchemaCompare.Services;

public enum LogLevel { Info, Warning, Error }
