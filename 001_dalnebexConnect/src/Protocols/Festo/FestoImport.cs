/*
 * Declares an internal static class with no members in the Festo namespace.
 */
namespace dalnebex.Connect.Protocols.Festo
{
    internal static class FestoImport
    {
    }
}
