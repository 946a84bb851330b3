namespace DraleNor.Infrastructure;

/// <summary>
/// The backend the program's HTTP clients talk to: the production host, unless the
/// DRALENOR_BACKEND_URL environment variable points elsewhere (a test server on this machine).
/// </summary>
public static class DraleNorBackendConfiguration
{
    public const string BackendUrlVariable = "DRALENOR_BACKEND_URL";

    public static Uri ProductionBaseUri { get; } = new("https://studio.example/");

    public static Uri BaseUri =>
        Uri.TryCreate(Environment.GetEnvironmentVariable(BackendUrlVariable), UriKind.Absolute, out var configured)
            ? configured
            : ProductionBaseUri;
}
