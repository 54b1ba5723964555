namespace dalnebex.Connect.Api;

public static partial class MultiuserEndpoints
{
    /// <summary>Header values of the relay answers.</summary>
    private static class HeaderNames
    {
        /// <summary>Connection header value that ends the connection after a refused upload.</summary>
        public const string Close = "close";
    }
}
