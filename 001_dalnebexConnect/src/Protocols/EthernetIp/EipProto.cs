namespace dalnebex.Connect.Protocols.EthernetIp
{
    /// <summary>EtherNet/IP (CIP) PLC type names and the connector wire types they map to.</summary>
    public static class EipProto
    {
        public const string BOOL = "BOOL";
        public const string SINT = "SINT";
        public const string INT = "INT";
        public const string DINT = "DINT";
        public const string REAL = "REAL";

        /// <summary>
        /// Connector wire type names; they are lowercase, so none of them equals a PLC type name
        /// above.
        /// </summary>
        public const string W_BOOL = "bool";
        public const string W_INT = "int";
        public const string W_DOUBLE = "float";
    }
}
