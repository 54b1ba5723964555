namespace dalnebex.Connect.Delivery;

public static partial class LocalBuildFiles
{
    /// <summary>
    /// A request path the local build may answer: rooted, at most 2048 characters, no empty, dot or dot-dot
    /// segments, no backslash, colon, percent-escape or control character.
    /// </summary>
    public static bool IsSafeRequest(string path)
    {
        if (string.IsNullOrEmpty(path) || path[0] != '/' || path.Length > 2048) return false;
        foreach (var character in path)
            if (char.IsControl(character) || character is '\\' or ':' or '%' or '*' or '?' or '"' or '<' or '>' or '|') return false;
        if (path == "/") return true;
        var segments = path[1..].Split('/');
        for (var i = 0; i < segments.Length; i++)
        {
            var segment = segments[i];
            if (segment.Length == 0 && i == segments.Length - 1) continue;
            if (segment.Length == 0 || segment is "." or ".." || segment.EndsWith('.') || segment.EndsWith(' ')) return false;
        }
        return true;
    }
}
