/*
 * A verifier seam that reports whether it is available and returns a SignatureVerdict for a file
 * path.
 */
namespace dalnebex.Connect.Update;

public interface IAuthenticodeVerifier
{
    bool IsAvailable { get; }
    SignatureVerdict Verify(string filePath);
}
