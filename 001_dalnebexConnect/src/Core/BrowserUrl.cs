namespace dalnebex.Connect.Core;

/// <summary>
/// Builds the loopback URL for a web UI port — the single place the hostname lives.
/// </summary>
public static class BrowserUrl
{
    /// <summary>The IPv4 loopback every web listener is registered under.</summary>
    public const string Host = "127.0.0.1";

    /// <summary>
    /// A navigable loopback URL for <paramref name="port"/>. <paramref name="path"/> starting
    /// with <c>/</c> is appended as-is; any other value introduces the <c>/</c> separator.
    /// </summary>
    public static string For(int port, string path = "/") =>
        $"http://{Host}:{port}{(path.StartsWith('/') ? path : "/" + path)}";

    /// <summary>The bare loopback origin for <paramref name="port"/>, for prefix matching.</summary>
    public static string Base(int port) => $"http://{Host}:{port}";
}
