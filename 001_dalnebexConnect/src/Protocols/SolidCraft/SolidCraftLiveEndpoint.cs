namespace dalnebex.Connect.Protocols.SolidCraft
{
    /// <summary>
    /// A live-API endpoint: its port and authentication token. The token is left out of the text form.
    /// </summary>
    public sealed record SolidCraftLiveEndpoint(int Port, string Token)
    {
        /// <summary>
        /// Overriding ToString replaces the record's generated text, which would otherwise print
        /// every property, Token included.
        /// </summary>
        public override string ToString() => $"{caa.fqz.aaF()}{Port}{caa.fqz.aaf()}";
    }
}
