/*
 * Runs the command-line entry point in-process through RunAsync, with writers that capture stdout
 * and stderr. The tests check the exit codes: 2 for a usage error and 1 for a compare that fails.
 */
using System.Text.Json;

namespace VelreRo.SchemaCompare.Tests;

public class ProgramTests
{
    private static async Task<(int Code, string Out, string Err)> Run(params string[] args)
    {
        var stdout = new StringWriter();
        var stderr = new StringWriter();
        var code = await Program.RunAsync(args, stdout, stderr, CancellationToken.None);
        return (code, stdout.ToString(), stderr.ToString());
    }

    [Fact]
    public async Task Missing_profile_or_unknown_flag_is_a_usage_error()
    {
        // No --profile, an unknown flag, or --profile with no value each give code 2; the first
        // case also prints usage to stderr.
        var (code, _, err) = await Run("--out", "x");
        Assert.Equal(2, code);
        Assert.Contains("Usage:", err);
        Assert.Equal(2, (await Run("--profile", "p.json", "--bogus")).Code);
        Assert.Equal(2, (await Run("--profile")).Code);
    }

    [Fact]
    public async Task Unreachable_source_exits_1_and_writes_the_error_to_json()
    {
        var folder = TestProvider.NewFolder();
        var profile = Path.Combine(folder, "profile.json");
        // Source and target both point at loopback port 1 with a one-second timeout, so reading
        // the source fails quickly.
        File.WriteAllText(profile, """
            {
              "name": "sales", "mode": "OneToOne",
              "source": { "instance": "127.0.0.1", "port": 1, "auth": "Windows", "database": "SalesDev" },
              "target": { "instance": "127.0.0.1", "port": 1, "auth": "Windows", "database": "SalesProd" },
              "options": { "connectionTimeout": 1 }
            }
            """);
        var json = Path.Combine(folder, "result.json");

        var (code, output, err) = await Run("--profile", profile, "--out", Path.Combine(folder, "out"), "--json", json);

        // The failure shows up three ways: progress text on stdout, "Compare failed" on stderr,
        // and a JSON file with success false and an error naming the server as instance and port
        // joined by a comma.
        Assert.Equal(1, code);
        Assert.Contains("reading source", output);
        Assert.Contains("Compare failed", err);
        using var doc = JsonDocument.Parse(File.ReadAllText(json));
        Assert.False(doc.RootElement.GetProperty("success").GetBoolean());
        Assert.Contains("127.0.0.1,1", doc.RootElement.GetProperty("error").GetString());
    }
}
