using System.Text.Json;
using System.Text.Json.Serialization;

namespace GalsaNex.Remote;

/// <summary>
/// The worker a study was last submitted to, kept in the study folder beside the job marker, so the
/// connection (host, port, key, folder, CLI) outlives the job that used it.
/// </summary>
public static class RemoteContext
{
    /// <summary>The context file, written into the local study folder.</summary>
    public const string FileName = ".galredor-remote-context.json";

    private sealed record Stored(
        [property: JsonPropertyName("host")] string Host,
        [property: JsonPropertyName("port")] int? Port,
        [property: JsonPropertyName("identityFile")] string? IdentityFile,
        [property: JsonPropertyName("remoteRoot")] string RemoteRoot,
        [property: JsonPropertyName("remoteCli")] string RemoteCli);

    /// <summary>Overwrites the study's saved context with <paramref name="target"/>.</summary>
    public static void Save(string studyDir, RemoteTarget target) =>
        File.WriteAllText(Path.Combine(studyDir, FileName),
            JsonSerializer.Serialize(new Stored(target.Host, target.Port, target.IdentityFile, target.RemoteRoot, target.RemoteCli),
                new JsonSerializerOptions { WriteIndented = true }));
}
